/*
 * Wraps the IOM4 equidistant-fractions type together with its limits and recording format, and
 * reads and writes the fraction count directly on the COM object. The protected property gives raw
 * access. The explicit interface property, which the extension conversions use, routes the same
 * access through COMUtils.Try with CameraDetectorException.
 */
using System;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using Rendario.Applications.Common.Omp.Interface;
using IDoseFractionRecordingFormat = Iom4AcquisitionRCW.IDoseFractionRecordingFormat;
using IEquidistantFractions = Iom4AcquisitionRCW.IEquidistantFractions;
using IDoseFractionTypeLimits = Iom4AcquisitionRCW.IDoseFractionTypeLimits;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapFractionationSettingsEquidistant : CapFractionationSettings<IEquidistantFractions>, ICapFractionationSettingsEquidistant
    {
        protected override FractionationType Type => FractionationType.EquidistantFractionation;

        /// <summary>
        /// Every get and set goes straight to the COM object with no caching, and no check against
        /// MaxNumberOfFractions is made here.
        /// </summary>
        protected int NumberOfFractions { get => IOMFractionationType.NumberOfFractions; set => IOMFractionationType.NumberOfFractions = value; }

        public CapFractionationSettingsEquidistant(IEquidistantFractions iomEquidistantFractions, IDoseFractionTypeLimits iomDoseFractionTypeLimits,
            IDoseFractionRecordingFormat iomDoseFractionRecordingFormat, bool releaseDoseFractionType = true) : base(iomEquidistantFractions, iomDoseFractionTypeLimits,
            iomDoseFractionRecordingFormat, releaseDoseFractionType)
        {
        }

        int ICapFractionationSettingsEquidistant.NumberOfFractions
        {
            // Both accessors wrap the raw property in COMUtils.Try and pass it
            // CameraDetectorException as the exception type.
            get => COMUtils.Try(() => NumberOfFractions, typeof(CameraDetectorException));
            set => COMUtils.Try(() => NumberOfFractions = value, typeof(CameraDetectorException));
        }
    }
}
