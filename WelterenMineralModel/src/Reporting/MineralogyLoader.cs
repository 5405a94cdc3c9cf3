/*
 * Loads mineralogy results for one measurement database. LoadAllMineralogyResults lists the
 * tileset's regions of interest, then calls LoadIndividualMineralogyResults for each one. That
 * method opens its own context, finds the matching ROI, sums pixel area per compositional range,
 * converts the areas to weights, and computes element deportment from them. ROIs that yield null
 * are left out, so the collection holds only ROIs with modal records.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using WelterenMineralModel.SampleProperties;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Builds per-ROI mineral area, weight and element deportment results from a measurement's
    /// modal mineral records.
    /// </summary>
    public class MineralogyLoader : IMineralogyLoader
    {
        /// <summary>
        /// Every load opens a fresh context from this factory and disposes it before returning, so
        /// no entities are shared between calls.
        /// </summary>
        private readonly IXRayDbContextFactoryFactory _xrayDbFactoryFactory;
        private readonly IDbReadWriteSynchroniser _synchroniser;

        private readonly IElementalDeportmentFactory _deportmentFactory;

        public MineralogyLoader(IXRayDbContextFactoryFactory xrayDbFactoryFactory, IDbReadWriteSynchroniser synchroniser, IElementalDeportmentFactory deportmentFactory)
        {
            _xrayDbFactoryFactory = xrayDbFactoryFactory;
            _synchroniser = synchroniser;
            _deportmentFactory = deportmentFactory;
        }

        /// <summary>
        /// Returns null when no single ROI matches or the ROI has no modal records; SingleOrDefault
        /// throws if several ROIs share the number and, when given, the rectangle.
        /// </summary>
        public CalculationSet LoadIndividualMineralogyResults(IMeasurementDataSource measurementDataSource, int roiNumber, Rectangle? region, IMineralDatabase mineralDatabase, bool indicateSynthetics)
        {
            using (IXRayDbContext measurementDbContext = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder).Connect())
            {
                Guid tilesetId = measurementDataSource.Guid();
                // The source's Guid must match a tileset in this database, because tileSet is used
                // on the next line without a null check.
                var tileSet = measurementDbContext.TileSets.Find(tilesetId);

                // With a region given, both the number and the rectangle must match, which lets
                // two ROIs that share a number be told apart.
                RegionOfInterest regionOfInterest = region.HasValue ?
                    tileSet.RegionsOfInterest.SingleOrDefault(r => r.RoiNumber == roiNumber && r.Rectangle == region) :
                    tileSet.RegionsOfInterest.SingleOrDefault(r => r.RoiNumber == roiNumber);

                if (regionOfInterest == null)
                {
                    return null;
                }

                if (regionOfInterest.ModalMinRecords.Any())
                {
                    string name = regionOfInterest.Name;
                    // Pixel areas are summed per compositional range; a record whose range id is
                    // not in the mineral database throws KeyNotFoundException.
                    BulkMineralArea mineralArea = new BulkMineralArea(
                        regionOfInterest.ModalMinRecords.ToList().GroupBy(m => mineralDatabase.CompositionalRangesById[m.CompositionalRange.GetTypeSafeId])
                            .ToDictionary(mm => mm.Key, mm => mm.Sum(v => v.PixelArea))
                    );
                    // Weights are derived from the summed areas using the same mineral database
                    // that resolved the ranges.
                    BulkMineralWeight mineralWeight = new BulkMineralWeight(mineralArea, mineralDatabase);

                    // ToDictionary throws if the deportment lists the same element twice.
                    var deport = _deportmentFactory
                        .CalculateFullDeportment(mineralWeight)
                        .ToDictionary(o => o.Element, o => o);

                    return new CalculationSet(mineralArea, mineralDatabase, deport, name, roiNumber, indicateSynthetics);
                }
            }
            // Reached when the ROI exists but has no modal mineral records.
            return null;
        }

        public CalculationSetCollection LoadAllMineralogyResults(IMeasurementDataSource measurementDataSource, MineralDatabaseHierarchy.ReportingLevel initialLevel, IMineralDatabase mineralDatabase, bool indicateSynthetics)
        {
            // initialLevel sets the reporting level the collection starts at, before any sets are
            // added.
            CalculationSetCollection ret = new CalculationSetCollection(initialLevel);
            ret.IndicateSynthetics = indicateSynthetics;
            // Each ROI is reloaded below in its own database context, so the loaded entities serve
            // only as keys for RoiNumber and Rectangle.
            var allGrainsInProject = GetRoisForMeasurement(measurementDataSource);
            foreach (var grain in allGrainsInProject)
            {
                // Passing the rectangle as well as the number lets this pick the same ROI that was
                // listed, even when numbers repeat.
                var calcSet = LoadIndividualMineralogyResults(measurementDataSource, grain.RoiNumber, grain.Rectangle, mineralDatabase, indicateSynthetics);
                if (calcSet != null)
                {
                    ret.AddCalculationSet(calcSet);
                }
            }
            return ret;
        }

        private List<RegionOfInterest> GetRoisForMeasurement(IMeasurementDataSource measurementDataSource)
        {
            using (IXRayDbContext measurementDbContext = _xrayDbFactoryFactory.CreateFactoryForMeasurementDb(measurementDataSource.DataFolder).Connect())
            {
                Guid tilesetId = measurementDataSource.Guid();
                // ToList runs inside the using block, so the list is filled before the context is
                // disposed.
                return measurementDbContext.TileSets.Find(tilesetId).RegionsOfInterest.ToList();
            }
        }
    }
}
