/*
 * Computes and caches the locking and liberation reports for one tileset. A single
 * SecondaryReportFactoryFactory, built on first need from a fresh connection, feeds both reports.
 * Each report is calculated the first time its Load method is called, and the same instance is
 * returned from then on. The unit-test limits are read only when these lazy values first run, so
 * they must be set before the first report or factory access to take effect.
 */
namespace WelterenMineralModel.MineralDatabase
{
    using System;

    using Rendario.Applications.WelterenMineral.Database;
    using Rendario.Applications.WelterenMineral.Report.Query.Common.Calculations;

    using Welteren.Report.Query;
    using Welteren.Report.Query.Common.ReportingTypes;

    public class LockingAndLiberationLoader : IDeferredDatabaseLockingAndLiberationLoader
    {
        private readonly IXRayDbContextFactory _contextFactory;
        private readonly Guid _tileSetId;
        /// <summary>
        /// These use the default Lazy mode, so only one thread runs each loader and concurrent
        /// callers receive the same value.
        /// </summary>
        private readonly Lazy<SecondaryReportFactoryFactory> _secondaryReportingFactory;
        private readonly Lazy<SecondaryLiberationReport> _secondaryLiberationFactory;
        private readonly Lazy<SecondaryLockingReport> _secondaryLockingFactory;
        /// <summary>
        /// int.MaxValue means no limit; this one goes to the factory factory, while the process
        /// limit and skip count go to the locking and liberation calculations.
        /// </summary>
        private int _maxParticlesToLoad = int.MaxValue;
        private int _maxParticlesToProcess = int.MaxValue;
        private int _particlesToSkipForUnitTests;
        private readonly int _numHistogramBins;
        private readonly SecondaryListId _liberationSecondaryListId;


        public LockingAndLiberationLoader(IXRayDbContextFactory contextFactory, Guid tileSetId, int numHistogramBins, SecondaryListId liberationSecondaryListId)
        {
            _contextFactory = contextFactory;
            _tileSetId = tileSetId;

            // Both report loaders read this shared lazy, so whichever report is requested first
            // also triggers creation of the factory factory.
            _secondaryReportingFactory = new Lazy<SecondaryReportFactoryFactory>(LoadSecondaryFactory);
            _secondaryLiberationFactory = new Lazy<SecondaryLiberationReport>(LoadLiberationFactory);
            _secondaryLockingFactory = new Lazy<SecondaryLockingReport>(LoadLockingFactory); 
            _numHistogramBins = numHistogramBins;
            _liberationSecondaryListId = liberationSecondaryListId;
        }

        private SecondaryReportFactoryFactory LoadSecondaryFactory()
        {
            // The connection is disposed as soon as the factory factory is constructed.
            using (var db = _contextFactory.Connect())
            {
                return new SecondaryReportFactoryFactory(db, _tileSetId, _liberationSecondaryListId, _maxParticlesToLoad);
            }
        }

        [Obsolete]
        public int MaxParticlesToLoadForUnitTests
        {
            get => _maxParticlesToLoad;
            set => _maxParticlesToLoad = value;
        }

        [Obsolete]
        public int ParticlesToSkipForUnitTests
        {
            get { return _particlesToSkipForUnitTests; }
            set { _particlesToSkipForUnitTests = value; }
        }

        [Obsolete]
        public int MaxParticlesToProcessForUnitTests
        {
            get => _maxParticlesToProcess;
            set => _maxParticlesToProcess = value;
        }

        // Useful for unit tests to only load a limited set of data.
        [Obsolete]
        public SecondaryReportFactoryFactory SecondaryFactoryFactoryForUnitTests => _secondaryReportingFactory.Value;

        private SecondaryLiberationReport LoadLiberationFactory()
        {
            var factory = _secondaryReportingFactory.Value.LiberationFactory;
            // The bin count is set on the factory before calculating, so the histogram uses the
            // constructor's value.
            factory.NumHistogramBins = _numHistogramBins;
            return factory.CalculateLiberation(_particlesToSkipForUnitTests, _maxParticlesToProcess);
        }

        private SecondaryLockingReport LoadLockingFactory()
        {
            return _secondaryReportingFactory.Value.LockingFactory.CalculateLocking(_particlesToSkipForUnitTests, _maxParticlesToProcess);
        }

        /// <summary>
        /// The first call runs CalculateLocking; later calls return the cached report.
        /// </summary>
        public ISecondaryLockingReport LoadLockingReport()
        {
            return _secondaryLockingFactory.Value;
        }

        public ISecondaryLiberationReport LoadLiberationReport()
        {
            return _secondaryLiberationFactory.Value;
        }
    }
}
