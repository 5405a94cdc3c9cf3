using System;
using System.Collections.Generic;
using System.Data.Common;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Welteren.Report.Query.Common.GroupFilteringHelpers
{
    // I'm aware this is a bad name - its just now the one class for query a db now becomes two
    // - one for the queyring and caching

    public interface IReportingDatabaseFactory
    {
        /// <summary>
        /// Maps each compositional range to the mineral it reports as.
        /// </summary>
        IReadOnlyDictionary<CompositionalRangeId, IReportingMineral> MineralIdToMineral { get; }

        /// <summary>
        /// case insensetitve lookup for the report pages to get their 
        /// nice names.
        /// </summary>
        IReadOnlyList<ISecondaryList> SecondaryLists { get; }

        // I'm amazed this actually works for particles list with 1000000 particles in it. It takes a while
        // but its not glacial.
        List<IParticleInfo> ReadParticles(Guid tilesetId, int maxParticles = int.MaxValue);
    }


    public interface ISecondaryListResultFactory 
    {
        /// <summary>
        /// Builds the result for one secondary list from the given particles, using the factory to
        /// wrap each particle.
        /// </summary>
        SecondaryListResult CreateSecondaryListResult(
            ISecondaryList secondaryListInfo, 
            IReadOnlyList<IParticleInfo> particles, 
            IReportingParticleFactory reportingParticleFactory);
    }


    /// <summary>
    /// Combining the 
    /// * reporting group info (with associated minerals)
    /// and 
    /// * particles and associated analysis regions
    /// into a data structure that I can then report off 
    /// </summary>
    public interface IReportingParticleFactory
    {
        /// <summary>
        /// The lookup decides which reporting group each mineral in the particle is counted under.
        /// </summary>
        IReportingParticle Create(IParticleInfo particle, Dictionary<CompositionalRangeId, ISecondaryListEntry> mineralIdToReportingGroupLut);
    }
}
