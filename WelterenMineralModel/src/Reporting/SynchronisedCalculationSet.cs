/*
 * Runs a set of pixel-data calculations behind one lock, so region statistics added from several
 * threads reach them one call at a time. The constructor registers a single RegionBulkMineralArea,
 * which is also what Result returns.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;
using System.Collections.Generic;
using System.Linq;

namespace WelterenMineralModel.Reporting
{
    public class SynchronisedCalculationSet
    {
        private readonly IMineralDatabase _mineralDatabase;

        public RegionBulkMineralArea BulkMineralArea { get; private set; }

        private readonly object _lockObj = new object();
        private readonly List<ICalculationOnPixelData<SolidSolutionCompositionalRangeId>> _calculations;

        public SynchronisedCalculationSet(IMineralDatabase mineralDatabase)
        {
            _mineralDatabase = mineralDatabase;

            BulkMineralArea = new RegionBulkMineralArea(mineralDatabase);

            _calculations = new List<ICalculationOnPixelData<SolidSolutionCompositionalRangeId>>();
            // Registering it here is what lets AddFromRegion forward region statistics to it.
            _calculations.Add(BulkMineralArea);
        }

        /// <summary>
        /// The first entry is the bulk area calculation, because the constructor adds it first.
        /// </summary>
        public ICalculationOnPixelData<SolidSolutionCompositionalRangeId> Result => _calculations.First();

        public void AddFromRegion(IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ImageRegionStatistics> mineralStats)
        {
            // The lock covers the whole loop, so no two regions' statistics are merged into the
            // calculations at the same time.
            lock (_lockObj)
            {
                foreach (var calculation in _calculations)
                {
                    calculation.AddFromRegion(mineralStats);
                }
            }
        }
    }
}
