using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using WelterenMineralModel.LogicMigrations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace WelterenMineralModel
{
    /// <summary>
    /// Performs one-shot migration of data, on an open database, to the current format.
    /// This class computes the live-time values for the Mineral Reference spectra, where the live time is functionally related to the microscope dwell time,
    /// so it depends on the SystemConfiguration. THe live time is used to normalise the reference spectra.
    /// </summary>
    public class MineralLiveTimeLogicMigration : ILogicMigration
    {
        /// <summary>
        /// A factory object created by the container for this type
        /// </summary>
        /// <returns></returns>
        public delegate ILogicMigration Factory();

        // The service to fetch the mineral live times
        private readonly IMineralService _mineralService;

        public MineralLiveTimeLogicMigration(IMineralService mineralService)
        {
            _mineralService = mineralService;
        }

        /// <summary>
        /// Perform data migration operations for this update
        /// </summary>
        /// <param name="dbContext">The database context</param>
        public void RunMigration(IXRayDbContext dbContext)
        {
            // Every step below writes, so a context in any other mode is rejected before anything
            // changes.
            if(dbContext.ConnectionMode != DbConnectMode.ReadWrite)
            {
                throw new ArgumentOutOfRangeException(nameof(dbContext), "The database context must be connected in write mode");
            }
            // Order matters: live times and resolutions are saved through the entity context
            // before the schema text is rewritten and names are trimmed, each in its own step.
            UpdateLiveTimes(dbContext);
            UpdateMnFwhmResolution(dbContext);

            var cascadingDeleteRemover = new SqliteCascadingDeleteRemover(dbContext);
            cascadingDeleteRemover.RemoveCascadingDeletesAndUpdates();

            var nameSpaceRemover = new MineralNameSpaceRemover(dbContext);
            nameSpaceRemover.RemoveSpacesFromNames();
        }

        /// <summary>
        /// Sum of two raw counts; zero means both element and mineral spectra already have a
        /// resolution.
        /// </summary>
        private static long CountMineralsAndElementsWithNullMnFwhmData(IXRayDbContext dbContext)
        {
            long countMineralNullMnWidths = 0;
            long countElementsNullMnWidths = 0;
            // Raw commands need an open connection; an already open one is reused and never closed
            // here.
            if (dbContext.DbConnection.State != ConnectionState.Open)
            {
                dbContext.DbConnection.Open();
            }
            using (var command = dbContext.DbConnection.CreateCommand())
            {
                command.CommandText = RawSql.CountMineralsWithoutMnFwhm;
                // The cast assumes the scalar comes back as a 64-bit integer, as SQLite returns
                // for COUNT.
                countMineralNullMnWidths = (long)command.ExecuteScalar();
                
                command.CommandText = RawSql.CountElementsWithoutMnFwhm;
                countElementsNullMnWidths = (long)command.ExecuteScalar();
            }
            return countMineralNullMnWidths + countElementsNullMnWidths;
        }

        /// <summary>
        /// Computes the Mn Full-Width-Half-Max widths in keV for each reference spectrum where it is null.
        /// The values depend (functionally) on the system configuration.
        /// </summary>
        private void UpdateMnFwhmResolution(IXRayDbContext dbContext)
        {
            // Skip this step if we are already marked as complete
            if(CountMineralsAndElementsWithNullMnFwhmData(dbContext) == 0)
            {
                return;
            }

            List<ElementReferenceSpectrum> elementSpectra = dbContext.ElementReferenceSpectra.Where(s=>s.MnFWHMKv == null).ToList();
            List<MineralReferenceSpectrum> mineralSpectra = dbContext.MineralReferenceSpectra.Where(s=>s.MnFWHMKv == null).ToList();
            if(mineralSpectra.Any() || elementSpectra.Any())
            {
                // One resolution per distinct configuration; spectra sharing a configuration get
                // the same value.
                var systemConfigs = new HashSet<SystemConfiguration>(
                    elementSpectra.Select(e=>e.SystemConfig).Concat(
                        mineralSpectra.Select(m=>m.SystemConfig)).Distinct());
                // References are fetched sequentially up front, so the parallel loop below never
                // touches the database context.
                var referenceSpectra = systemConfigs.ToDictionary(c=>c, c=>_mineralService.ElementSpectraService.ReferencesForSystemConfig(dbContext, c));
                var resolutions = new ConcurrentDictionary<SystemConfiguration, double>();
                Parallel.ForEach(systemConfigs, c=> 
                {
                    var referenceElementSpectra = referenceSpectra[c];
                    double mnFwhmKv = _mineralService.MineralCalculationService.ComputeMnFwhmForElements(c, referenceElementSpectra);
                    // Each configuration is visited once, so the update delegate only guards
                    // against a repeat key.
                    resolutions.AddOrUpdate(c, mnFwhmKv, (a, b) => mnFwhmKv);
                });
                elementSpectra.ForEach(e =>
                {
                    e.MnFWHMKv = resolutions[e.SystemConfig];
                });
                mineralSpectra.ForEach(m =>
                {
                    m.MnFWHMKv = resolutions[m.SystemConfig];
                });
                dbContext.SaveChanges();
            }
        }

        private static long CountMineralsWithNullLivetime(IXRayDbContext dbContext)
        {
            if (dbContext.DbConnection.State != ConnectionState.Open)
            {
                dbContext.DbConnection.Open();
            }
            using (var command = dbContext.DbConnection.CreateCommand())
            {
                command.CommandText = RawSql.CountReferenceMineralSpectraWithNullLivetime;
                return (long)command.ExecuteScalar();
            }
        }

        private void UpdateLiveTimes(IXRayDbContext dbContext)
        {
            // The raw count avoids loading entities when every mineral spectrum already has a live
            // time.
            long count = CountMineralsWithNullLivetime(dbContext);
            if(count > 0)
            {
                var mineralSpectra = dbContext.MineralReferenceSpectra.Where(s=>s.LiveTime == null).ToList();
                var systemConfigurations = mineralSpectra.GroupBy(s=>s.SystemConfig);
                foreach (var systemConfig in systemConfigurations)
                {
                    var sysConfig = systemConfig.Key;
                    var minerals = systemConfig.ToList();
                    if (minerals.Any())
                    {
                        var spectra = _mineralService.ElementSpectraService.ReferencesForSystemConfig(dbContext, sysConfig);
                        // Live times are written onto the mineral entities passed in and persisted
                        // by the single save below.
                        _mineralService.MineralCalculationService.ComputeLiveTimesForMinerals(sysConfig, spectra, minerals);
                    }
                }

                dbContext.SaveChanges();
            }
        }
    }
}
