/*
 * Loads bulk results for one measurement from the X-ray database: modal mineral areas per
 * compositional range, elemental deportment per element, and deferred particle or grain loaders.
 * Each load method opens its own context through the injected factory and materializes its query
 * with ToList before the using block disposes that context. Database rows are mapped to
 * CompositionalRangeEntry objects through the injected mineral database, so the returned
 * dictionaries are keyed by those entries rather than by raw ids.
 */
namespace WelterenMineralModel.MineralDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Linq;
    using System.Threading;

    using Rendario.Applications.WelterenMineral.BasicTypes;
    using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
    using Rendario.Applications.WelterenMineral.BasicTypes.Models;
    using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
    using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
    using Rendario.Applications.WelterenMineral.BasicTypes.Report;
    using Rendario.Applications.WelterenMineral.Database;

    using WelterenMineralModel.SampleProperties;

    using Rendario.Applications.WelterenMineral.Utils;
    using Rendario.Applications.WelterenMineral.Utils.QSUtils;

    public class BulkMIneralogyFactory
    {
        private readonly IXRayDbContextFactory _contextFactory;

        private readonly IMineralDatabase _database;

        private readonly Guid _tileSetId;

        /// <summary>
        /// Optional; it stays null when the constructor argument is omitted and is then handed to
        /// the grain loader as null.
        /// </summary>
        private readonly Func<IXrayIO> _xrayIoFactory;

        private readonly IFileSystem _fileSystem;

        private readonly string _sumSpectrumFileExtension;

        public BulkMIneralogyFactory(
            IXRayDbContextFactory contextFactory, 
            IMineralDatabase database, 
            Guid tileSetId, 
            Func<IXrayIO> xrayIoFactory = null, 
            IFileSystem fileSystem = null, 
            string sumSpectrumFileExtension = null)
        {
            _contextFactory = contextFactory;
            _database = database;
            _tileSetId = tileSetId;
            _xrayIoFactory = xrayIoFactory;
            _fileSystem = fileSystem;
            _sumSpectrumFileExtension = sumSpectrumFileExtension;
        }

        /// <summary>
        /// Sums PixelArea per compositional range over every particle-level ModalMinRecord. The
        /// whole table is pulled into memory with ToList first, so the grouping and the lookup of
        /// each record's range in CompositionalRangesById run in memory rather than in SQL.
        /// </summary>
        public BulkMineralArea LoadBulkModalMineralogyFromDatabaseFromParticles()
        {
            using (var context = _contextFactory.Connect())
            {
                var result0 = from m in context.ModalMinRecords.ToList()
                              group m by _database.CompositionalRangesById[m.CompositionalRange.GetTypeSafeId] into mm
                              select new { key = mm.Key, value = mm.Sum(v => v.PixelArea) };

                // Example: two records on the same range with areas 10 and 5 give that range 15.
                return new BulkMineralArea(result0.ToDictionary(r => r.key, r => r.value));
            }
        }

        /// <summary>
        /// Reads the modal areas already stored for the entire-measurement region of interest
        /// instead of summing particle records.
        /// </summary>
        public BulkMineralArea LoadBulkModalMineralogyFromDatabase()
        {
            using (var context = _contextFactory.Connect())
            {
                // The ROI filter is part of the query, so only matching rows are fetched when
                // ToList runs on the next step, still inside the using block.
                var result2 = from o in context.RoiModalMinRecords
                              where o.RegionOfInterest.RoiNumber == RegionOfInterest.EntireMeasurementRoiCode
                              select new { CompositionalRange = o.CompositionalRange, PixelArea = o.PixelArea };

                var result1 = result2.ToList();

                // May be duplicates with ROI. So keep the first value only
                var result = new Dictionary<CompositionalRangeEntry, double>(result1.Count);
                foreach (var item in result1)
                {
                    CompositionalRangeEntry crEntry;
                    // Rows whose range id is not in the mineral database are dropped without any
                    // error.
                    if (_database.CompositionalRangesById.TryGetValue(item.CompositionalRange.GetTypeSafeId, out crEntry))
                    {
                        var newvalue = item.PixelArea;
                        // Example: rows of 10 then 7 for the same range leave 10.
                        if (!result.ContainsKey(crEntry))
                        {
                            result[crEntry] = newvalue;
                        }
                    }
                }

                return new BulkMineralArea(result);
            }
        }

        /// <summary>
        /// Builds one ElementalDeportment per atomic number found in the deportment table, each
        /// from the percentage recorded against every known compositional range for that element.
        /// </summary>
        public Dictionary<QSElement, ElementalDeportment> LoadBulkDeportmentFromDatabase(
            IElementalDeportmentFactory elementalDeportmentFactory, 
            CancellationTokenSource loaderCancellationSource)
        {
            using (var context = _contextFactory.Connect())
            {
                // AsNoTracking loads the rows read-only, and the full table is materialized before
                // any grouping.
                var allCRangeDeports = context.CompositionalRangeDeportment.AsNoTracking().ToList();

                // Cancellation is checked only once, after the load; ThrowIfCancellationRequested
                // raises OperationCanceledException, which leaves through the using block so the
                // context is still disposed.
                if (loaderCancellationSource.IsCancellationRequested)
                {
                    loaderCancellationSource.Token.ThrowIfCancellationRequested();
                }

                var result = new Dictionary<QSElement, ElementalDeportment>();

                var atomicNumberGroups = from d in allCRangeDeports
                                         group d by d.AtomicNumber;
                foreach (var group in atomicNumberGroups)
                {
                    var deportDict = new Dictionary<CompositionalRangeEntry, double>();
                    foreach (CompositionalRangeDeportment item in group)
                    {
                        // Unknown range ids return null and are skipped; an element whose ranges
                        // are all unknown still gets a deportment built from an empty dictionary.
                        var compRangeEntry = _database.TryGetCompositionalRangeEntry(item.CompositionalRangeId);
                        if (null != compRangeEntry)
                        {
                            var dbPercentage = item.Percentage;
                            // Add throws ArgumentException if two rows with the same atomic number
                            // map to the same entry.
                            deportDict.Add(compRangeEntry, dbPercentage);
                        }
                    }

                    var element = QSPeriodicTable.GetElement(group.Key);
                    var newDeport = elementalDeportmentFactory.BuildDeportment(element, deportDict);
                    result.Add(element, newDeport);
                }

                return result;
            }
        }

        /// <summary>
        /// Particle loader: it receives a factory that returns null and no file system, whereas
        /// LoadGrains passes the injected X-ray IO factory and file system. Both return the same
        /// DeferredDatabaseLoader type, exposed through different interfaces.
        /// </summary>
        public IDeferredDatabaseParticleLoader LoadParticles(CancellationTokenSource loaderCancellationSource)
        {
            return new DeferredDatabaseLoader(
                _contextFactory, 
                _database, 
                loaderCancellationSource, 
                () => null, 
                null, 
                _sumSpectrumFileExtension);
        }

        /// <summary>
        /// The injected factory and file system may themselves be null if the constructor defaults
        /// were used.
        /// </summary>
        public IDeferredDatabaseGrainLoader LoadGrains(CancellationTokenSource loaderCancellationSource)
        {
            return new DeferredDatabaseLoader(
                _contextFactory, 
                _database, 
                loaderCancellationSource, 
                _xrayIoFactory, 
                _fileSystem, 
                _sumSpectrumFileExtension);
        }
    }
}
