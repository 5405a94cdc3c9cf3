/*
 * Keeps the magnification steps of each objective lens mode in a dictionary filled once from the
 * constructor, and answers lookups over it: by index across all modes, by display value and
 * sub-mode, by closest nominal value, or as a whole mode list. The overlap check takes the last
 * LowMag step and the first step of AdvancedHigher, or of MicroProbe when AdvancedHigher is
 * absent, so its result depends on the order in which each list is stored. Disposing the buffer
 * releases every step's source as a COM instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rendario;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.SharedObjects;

using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;

using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
namespace TemApp.OneOmp.Generic.Pillar
{
    public sealed class MagnificationBuffer : DisposableObjectBase
    {
        /// <summary>
        /// Allowed difference passed to RangeComparer when Find matches a display value.
        /// </summary>
        private const int MagnificationValueTolerance = 1;

        private static LogMessage Log { get; } = new LogMessage(Constants.LogOriginator, typeof(MagnificationBuffer));

        public MagnificationSeries MagnificationModeSeries { get; }

        private Dictionary<ObjectiveLensMode, ICollection<Magnification>> Magnifications { get; } = new Dictionary<ObjectiveLensMode, ICollection<Magnification>>();

        /// <summary>
        /// Scans every mode's list in dictionary order and returns the first step whose Index
        /// matches, or null when none does; with duplicate indices the one enumerated first wins.
        /// </summary>
        public Magnification this[uint index]
        {
            get
            {
                foreach (var mag in Magnifications.Values)
                {
                    foreach (var targetMag in mag)
                    {
                        if (targetMag.Index == index)
                        {
                            return targetMag;
                        }
                    }
                }

                return null;
            }
        }

        public MagnificationBuffer(IDisposeStack disposeStack, IDictionary<ObjectiveLensMode, ICollection<Magnification>> magnifications, MagnificationSeries series) : base(disposeStack)
        {
            Magnifications.AddRange(magnifications);
            MagnificationModeSeries = series;
        }

        protected override void Dispose(bool disposing)
        {
            // Guard so a second Dispose call does not release the COM sources again.
            if (IsDisposed)
            {
                return;
            }

            // Sources are released only on explicit disposal, not when Dispose runs with disposing
            // set to false.
            if (disposing)
            {
                foreach (var targetMagnification in Magnifications.Keys.SelectMany(objectiveLensMode => Magnifications[objectiveLensMode]))
                {
                    targetMagnification.IOMSource.ReleaseCOMInstance();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns null both when the mode has no list and when no step has a display value within
        /// tolerance and the same sub-mode; among several matches the first in the list is
        /// returned.
        /// </summary>
        public Magnification Find(ObjectiveLensMode mode, double displayValue, OpticalSubMode opticalSubMode)
        {
            //If magnification mode was not found then container will return null
            return Magnifications.ContainsKey(mode) ? Magnifications[mode].FirstOrDefault(x => RangeComparer.Compare(x.DisplayValue, displayValue, MagnificationValueTolerance) == 0 && x.OpticalSubMode == opticalSubMode) : null;
        }

        public Magnification FindClosestMagnificationForMode(ObjectiveLensMode mode, double magnificationValue)
        {
            if (!Magnifications.ContainsKey(mode))
            {
                throw new ProjectionException($"Unable to find closest magnification for {magnificationValue}");
            }

            // Keeps the running best only when it is strictly closer, so ties go to the later
            // step: with nominal values 100 and 200 and a target of 150, both differ by 50 and 200
            // is returned. An empty list for the mode makes Aggregate throw.
            return Magnifications[mode].Aggregate((x, y) => Math.Abs((x.NominalMagnification) - magnificationValue) < Math.Abs((y.NominalMagnification) - magnificationValue) ? x : y);
        }

        public ICollection<Magnification> GetTemMagnifications(ObjectiveLensMode mode)
        {
            if (!Magnifications.ContainsKey(mode))
            {
                throw new ProjectionException($"Unable to get TEM magnifications for {mode} mode");
            }

            // Returns the stored collection itself, so changes made by the caller alter the
            // buffer.
            return Magnifications[mode];
        }

        /// <summary>
        /// Checks whether given magnification value belongs to overlapping magnification range
        /// </summary>
        /// <param name="magnificationValue">Magnification value to be checked</param>
        /// <returns>True if value is in overlapping range, false otherwise</returns>
        public bool IsMagnificationValueInOverlappingRange(double magnificationValue)
        {
            var isMagnificationValueInOverlappingRange = false;
            var isAdvancedHigherModeSupported = Magnifications.ContainsKey(ObjectiveLensMode.AdvancedHigher);

            // The overlap check needs LowMag plus a second mode; AdvancedHigher takes precedence
            // over MicroProbe when both exist.
            var isOverlappingRangeSupported = Magnifications.ContainsKey(ObjectiveLensMode.LowMag) &&
                                              (isAdvancedHigherModeSupported || Magnifications.ContainsKey(ObjectiveLensMode.MicroProbe));
            if (isOverlappingRangeSupported)
            {
                var lastValueForLowMag = Magnifications[ObjectiveLensMode.LowMag].Last().NominalMagnification;
                var firstValueForSecondMode = isAdvancedHigherModeSupported
                    ? Magnifications[ObjectiveLensMode.AdvancedHigher].First().NominalMagnification
                    : Magnifications[ObjectiveLensMode.MicroProbe].First().NominalMagnification;

                if (lastValueForLowMag > firstValueForSecondMode)
                {
                    // Bounds are exclusive: with LowMag ending at 2000 and the second mode
                    // starting at 1500, a value of 1700 gives true while 1500 and 2000 give false.
                    if (magnificationValue > firstValueForSecondMode && magnificationValue < lastValueForLowMag)
                    {
                        isMagnificationValueInOverlappingRange = true;
                    }
                }
            }
            else
            {
                // Missing modes are logged and the method returns false rather than throwing.
                Log.Developer1.Error("Incorrect modes in buffer magnification dictionary.");
            }

            return isMagnificationValueInOverlappingRange;
        }
    }
}
