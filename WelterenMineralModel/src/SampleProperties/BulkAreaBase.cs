/*
 * Sums per-pixel mineral concentrations keyed by areatype into bulk totals. AddPixel writes to a
 * per-thread dictionary, so pixels can be added from several threads without sharing one map.
 * Reading BulkValue folds every thread's dictionary into the shared _bulkValue, then swaps in a
 * fresh thread-local store so each pixel is counted only once across reads.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Rendario.Applications.WelterenMineral.BasicTypes.Classification.Pyramids.RawAccess;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Report;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Collections;

namespace WelterenMineralModel.SampleProperties
{
    public class BulkAreaBase<areatype> : BulkSampleResultBase<areatype>,
        ICalculationOnPixelData<areatype>        
    {
        protected readonly IMineralDatabase _mineralDatabase;

        /// <summary>
        /// Running totals across all reads of BulkValue; it is never cleared, so it grows with
        /// every batch of pixels folded in.
        /// </summary>
        private readonly Dictionary<areatype, double> _bulkValue;
        /// <summary>
        /// trackAllValues must stay true, because BulkValue enumerates Values across all threads;
        /// without it that call throws.
        /// </summary>
        private ThreadLocal<Dictionary<areatype, double>> _bulkSolidSolutionTls = new ThreadLocal<Dictionary<areatype, double>>(trackAllValues:true);

        public BulkAreaBase(IMineralDatabase mineralDatabase)
        {
            _mineralDatabase = mineralDatabase;
            _bulkValue = new Dictionary<areatype, double>();
        }

        public override Dictionary<areatype, double> BulkValuePercent
        {
            get
            {
                // Reads BulkValue, so getting the percentages also folds any pending per-thread
                // totals into _bulkValue.
                return ComputePercents(BulkValue);
            }
            protected set { }
        }

        public override Dictionary<areatype, double> BulkValue
        {
            get
            {
                // Example: thread A holds {X:2}, thread B {X:3, Y:1}; after this _bulkValue gains
                // X+5 and Y+1.
                _bulkSolidSolutionTls.Values.ForEach(bv => bv.ForEach(solidSolutionConcentration => _bulkValue.AddToTotal(solidSolutionConcentration.Key, solidSolutionConcentration.Value)));
                var localCopy = _bulkSolidSolutionTls;
                // Swapping in a new store before disposal means the totals just added are not
                // summed again on the next read.
                _bulkSolidSolutionTls = new ThreadLocal<Dictionary<areatype, double>>(trackAllValues: true);
                localCopy.Dispose();                
                return _bulkValue;
            }
            protected set {}
        }
        #region Computation Methods
        public void AddPixel(IReadOnlyDictionary<areatype, CompositionResult> mineralProportions)
        {
            // Each thread gets its own dictionary on first use, so the update below never touches
            // another thread's map.
            CreateTlsIfRequired();
            mineralProportions.ForEach(kvp => _bulkSolidSolutionTls.Value.AddToTotal(kvp.Key, kvp.Value.Concentration));
        }

        /// <summary>
        /// Unclassified pixels add nothing to the totals.
        /// </summary>
        public void AddUnclassifiedPixel()
        {
            
        }

        public void AddFromRegion(IReadOnlyDictionary<areatype, ImageRegionStatistics> mineralStats)
        {
            throw new NotImplementedException();
        }

        private void CreateTlsIfRequired()
        {
            if (!_bulkSolidSolutionTls.IsValueCreated)
                _bulkSolidSolutionTls.Value = new Dictionary<areatype, double>();
        }
        #endregion
    }
}
