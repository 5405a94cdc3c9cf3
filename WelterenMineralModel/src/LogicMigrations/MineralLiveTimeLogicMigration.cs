using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.LogicMigrations
{
    /// <summary>
    /// Goes through and corrects any MineralReferenceSpectra with missing LiveTime / RealTime data.
    /// </summary>
    public class MineralLiveTimeLogicMigration : ILogicMigration
    {
        #region Fields

        private readonly IMineralService _mineralService;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructs an object for migrating live time information.
        /// </summary>
        /// <param name="mineralService">A collection of services necessary for computing live times.</param>
        public MineralLiveTimeLogicMigration(IMineralService mineralService)
        {
            _mineralService = mineralService;
        }

        #endregion Constructors

        #region ILogicMigration Members

        /// <summary>
        /// Performs the migration on the Database. Expects a db context set up in write mode.
        /// </summary>
        /// <param name="dbContext">A database context.</param>
        public void RunMigration(IXRayDbContext dbContext)
        {
            // Every step below writes to the database, so a context in any other mode is rejected
            // before anything is touched.
            if (dbContext.ConnectionMode != DbConnectMode.Write)
            {
                throw new ArgumentOutOfRangeException(nameof(dbContext), "The database context must be connected in write mode");
            }

            // Live times are filled first and saved on their own, so a failure in a later step
            // leaves them already stored.
            UpdateLiveTimes(dbContext);
            UpdateMnFwhmResolution(dbContext);

            // Each of these helpers opens and commits its own transaction, so the steps are
            // independent and a later failure does not roll back earlier ones.
            var cascadingDeleteRemover = new SqliteCascadingDeleteRemover(dbContext);
            cascadingDeleteRemover.RemoveCascadingDeletesAndUpdates();

            var mineralNameSpaceRemover = new MineralNameSpaceRemover(dbContext);
            mineralNameSpaceRemover.RemoveSpacesFromNames();

            var longAxisAndEEDCalculator = new LongAxisAndEEDCalculator(dbContext);
            longAxisAndEEDCalculator.RebuildLongAxisAndEED();

            var tileVisibilityLogicMigration = new TileVisibilityLogicMigration(dbContext);
            tileVisibilityLogicMigration.ComputeTileVibility();

            var circlePropertiesCalculator = new CirclePropertiesCalculator(dbContext);
            circlePropertiesCalculator.RebuildMaximumInscribedCircleProperties();
        }

        #endregion ILogicMigration Members

        #region Private methods

        /// <summary>
        /// Counts how many Mineral.MnFwhmKv and ElementReferenceSpectrum.MnFwhmKv entries are null in the Database.
        /// </summary>
        /// <param name="dbContext">A database context.</param>
        /// <returns>Returns the number of the Database's entries that need to be updated because of lack of MnFwhmKv value.</returns>
        private static long CountMineralsAndElementsWithNullMnFwhmData(IXRayDbContext dbContext)
        {
            long countMinerals = 0;
            long countElements = 0;

            // The raw commands need an open connection; an already open one is reused rather than
            // reopened.
            if (dbContext.DbConnection.State != ConnectionState.Open)
            {
                dbContext.DbConnection.Open();
            }

            using (var cmd = dbContext.DbConnection.CreateCommand())
            {
                cmd.CommandText = RawSql.CountMineralsWithoutMnFwhm;
                // ExecuteScalar returns the SQLite count as a boxed long, hence the direct cast.
                countMinerals = (long)cmd.ExecuteScalar();

                cmd.CommandText = RawSql.CountElementsWithoutMnFwhm;
                countElements = (long)cmd.ExecuteScalar();
            }
            return countMinerals + countElements;
        }

        /// <summary>
        /// Updates entries in the Database that are missing MnFwhmKv data based on the spectrum_spectrum table.
        /// </summary>
        /// <param name="dbContext">A database context.</param>
        private void UpdateMnFwhmResolution(IXRayDbContext dbContext)
        {
            // Check to see if there are any missing MnFwhm values first
            if (CountMineralsAndElementsWithNullMnFwhmData(dbContext) == 0)
            {
                return;
            }

            // Both lists are queried again even after the count, and the block below runs only if
            // either holds rows.
            var refElements = dbContext.ElementReferenceSpectra.Where(s => !s.MnFWHMKv.HasValue).ToList();
            var refMinerals = dbContext.MineralReferenceSpectra.Where(s => !s.MnFWHMKv.HasValue).ToList();

            if (refMinerals.Any() || refElements.Any())
            {
                // One resolution is computed per distinct system configuration shared by element
                // and mineral spectra, not per spectrum.
                var systemConfigs = new System.Collections.Generic.HashSet<SystemConfiguration>(refElements.Select(e => e.SystemConfig).Concat(refMinerals.Select(m => m.SystemConfig)).Distinct());

                // References are fetched sequentially on the calling thread because they use the
                // database context; only the calculation below runs in parallel.
                var refsForConfigs = systemConfigs.ToDictionary(c => c, c => _mineralService.ElementSpectraService.ReferencesForSystemConfig(dbContext, c));
                var resolutions = new ConcurrentDictionary<SystemConfiguration, double>();

                Parallel.ForEach(systemConfigs, c =>
                {
                    var refs = refsForConfigs[c];
                    var mnFwhmKv = _mineralService.MineralCalculationService.ComputeMnFwhmForElements(c, refs);
                    // The concurrent dictionary allows the parallel workers to write results; each
                    // configuration appears once, so the update delegate only keeps the new value.
                    resolutions.AddOrUpdate(c, mnFwhmKv, (a, b) => mnFwhmKv);
                });

                // Every configuration in these lists was computed above, so the index lookup
                // always finds a value.
                refElements.ForEach(e => e.MnFWHMKv = resolutions[e.SystemConfig]);
                refMinerals.ForEach(m => m.MnFWHMKv = resolutions[m.SystemConfig]);

                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Counts how many spectrum_spectrum Entries have a null LiveTime value.
        /// </summary>
        /// <param name="dbContext">A database context.</param>
        /// <returns>Returns the number of the Database's entries that need to be updated because of lack of live time data.</returns>
        private static long CountMineralsWithNullLivetime(IXRayDbContext dbContext)
        {
            if (dbContext.DbConnection.State != ConnectionState.Open)
            {
                dbContext.DbConnection.Open();
            }

            using (var cmd = dbContext.DbConnection.CreateCommand())
            {
                cmd.CommandText = RawSql.CountReferenceMineralSpectraWithNullLivetime;
                return (long)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Updates entries in the Database that are missing live timing data based on the spectrum_spectrum table.
        /// </summary>
        /// <param name="dbContext">The database context to use</param>
        private void UpdateLiveTimes(IXRayDbContext dbContext)
        {
            // Check to see if there are any empty live times first
            if (CountMineralsWithNullLivetime(dbContext) > 0)
            {
                // Rows are grouped in memory by system configuration so the element references are
                // loaded once per configuration.
                var mineralRefsBySystemConfig = from s in ((IMreDbContext)dbContext).MineralReferenceSpectra.Where(s => !s.LiveTime.HasValue).ToList()
                                                group s by s.SystemConfig into g
                                                select g;

                foreach (var mineralSysConfigGroup in mineralRefsBySystemConfig)
                {
                    var systemConfig = mineralSysConfigGroup.Key;

                    if (mineralSysConfigGroup.Any())
                    {
                        var refs = _mineralService.ElementSpectraService.ReferencesForSystemConfig(dbContext, systemConfig);
                        // The calculation service is expected to set LiveTime on the spectra in
                        // the group; the single save below persists them.
                        _mineralService.MineralCalculationService.ComputeLiveTimesForMinerals(systemConfig, refs, mineralSysConfigGroup);
                    }
                }

                dbContext.SaveChanges();
            }
        }

        #endregion Private methods

        #region Factory
        /// <summary>
        /// A factory method for <see cref="MineralLiveTimeLogicMigration"/> objects to be injected at runtime.
        /// </summary>
        /// <returns>Returns a constructed mineral live time logic migration object.</returns>
        public delegate ILogicMigration Factory();
        #endregion
    }
}
