/*
 * Forwards the dose-fraction recording options (relative path, file name prefix and
 * integrated-image saving) straight to the IDoseFractionRecording COM object without conversion.
 */
namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
   using TemApp.OneOmp.Base;
   using TemApp.OneOmp.Interfaces.CameraCapabilities;
   using Iom4AcquisitionRCW;

   public class CapDoseFractionRecording : CapDoseFractionRecordingBase<IDoseFractionRecording>
   {
      protected override string RelativePath { get => IOMDoseFractionRecording.RelativePath; set => IOMDoseFractionRecording.RelativePath = value; }
      /// <summary>
      /// The COM property is spelled FilenamePrefix.
      /// </summary>
      protected override string FileNamePrefix { get => IOMDoseFractionRecording.FilenamePrefix; set => IOMDoseFractionRecording.FilenamePrefix = value; }
      protected override bool SupportSavingIntegratedImage => IOMDoseFractionRecording.SupportSavingIntegratedImage;
      protected override bool SaveIntegratedImage { get => IOMDoseFractionRecording.SaveIntegratedImage; set => IOMDoseFractionRecording.SaveIntegratedImage = value; }

      public CapDoseFractionRecording( IDoseFractionRecording iomDoseFractionRecording )
         : base( iomDoseFractionRecording )
      {
      }
   }
}
