/*
 * Wraps the IOM4 all-frames-as-fractions type. It reports AllFramesFractionation and passes no
 * limits object, so its fraction and frame limit members throw NotSupportedException, while the
 * file-format members work through the recording format.
 */
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using IAllFramesAsFractions = Iom4AcquisitionRCW.IAllFramesAsFractions;
using IDoseFractionRecordingFormat = Iom4AcquisitionRCW.IDoseFractionRecordingFormat;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapFractionationSettingsAllFrames : CapFractionationSettings<IAllFramesAsFractions>
    {
        protected override FractionationType Type => FractionationType.AllFramesFractionation;

        public CapFractionationSettingsAllFrames(IAllFramesAsFractions iomAllFramesAsFractions, IDoseFractionRecordingFormat iomDoseFractionRecordingFormat,
            bool releaseDoseFractionType = true) : base(iomAllFramesAsFractions, iomDoseFractionRecordingFormat, releaseDoseFractionType)
        {
        }
    }
}
