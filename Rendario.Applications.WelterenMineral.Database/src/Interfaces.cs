using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// Runs database writes one after another on a background thread.
    /// </summary>
    public interface IDbReadWriteSynchroniser
    {
        void ScheduleWriteTask(Action action);
        Task Stop();
        void BlockUntilWritesFinished();
    }

    /// <summary>
    /// The element reference spectra of a database for one SEM configuration, by atomic number.
    /// </summary>
    public interface IElementSpectraService
    {
        IDictionary<int, ISpectrumForClassification<long>> ReferencesForSystemConfig(IMreDbContext dbContext, ISemConfiguration config);
    }

    /// <summary>
    /// Sums the long-acquisition spectra inside each grain.
    /// </summary>
    public interface IGrainSpectraFuser : IDisposable
    {
        IEnumerable<Welteren.Database.ReadWriteContextManager.GlobalXrayPosition> FindXraysInsideGrain(Grain grain);
        EmsSpectrum SumSpectraFromGrains(Guid grainId, Guid particleId, IEnumerable<Welteren.Database.ReadWriteContextManager.GlobalXrayPosition> measuredXrayLocations);
        EmsSpectrum FuseGrainSpectra(Grain grain);
    }
}

namespace Rendario.Applications.WelterenMineral.Database.SharedCommands
{
    /// <summary>
    /// A command run on a database connection inside the caller's transaction (by a migration or
    /// by the program).
    /// </summary>
    public interface ISharedDbCommand
    {
        void Run(IDbConnection c, IDbTransaction t);
    }

    public interface ICreateDefaultSecondaryListCommand : ISharedDbCommand
    {
    }
}
