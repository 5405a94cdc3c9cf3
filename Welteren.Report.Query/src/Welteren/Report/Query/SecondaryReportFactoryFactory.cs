using System;
using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Welteren.Report.Query.Common.Calculations;
using Welteren.Report.Query.Common.GroupFilteringHelpers;
using Welteren.Report.Query.Common.ReportingTypes;

namespace Welteren.Report.Query
{
    /// <summary>
    /// Reads a tile set's particles once for one secondary list and gives the liberation and locking
    /// factories over the same result. Everything is read in the constructor, so the context may be
    /// disposed afterwards.
    /// </summary>
    public class SecondaryReportFactoryFactory
    {
        public SecondaryReportFactoryFactory(IXRayDbContext context, Guid tileSetId, SecondaryListId secondaryListId, int maxParticlesToLoad = int.MaxValue)
        {
            var database = new ReportingDatabaseFactory(context);
            var particles = database.ReadParticles(tileSetId, maxParticlesToLoad);
            var secondaryList = database.SecondaryLists.First(o => o.Id.Equals(secondaryListId));

            SecondaryListResult = new SecondaryListResultFactory().CreateSecondaryListResult(secondaryList, particles, new ReportingParticleFactory());
            LiberationFactory = new LiberationFactory(SecondaryListResult);
            LockingFactory = new LockingFactory(SecondaryListResult);
        }

        public SecondaryListResult SecondaryListResult { get; }

        public LiberationFactory LiberationFactory { get; }

        public LockingFactory LockingFactory { get; }
    }
}
