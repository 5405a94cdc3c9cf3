/*
 * Decides whether a Falcon electron-counting detector is a FALCON4 or a FALCON3 and caches the
 * answer for later calls. The detector counts as FALCON4 when its supported acquisition modes
 * include aligned integrating electron counting. The explicit interface Get forwards to a
 * protected virtual Get, so subclasses can replace the detection while callers keep using the
 * interface.
 */
namespace TemApp.OneOmp.Generic.Falcon
{
    using System.Linq;
    using TemApp.OneOmp.Interfaces;
    using Rendario.Applications.Common.Logging;

    using Rendario.Applications.Common.Omp.Interface;

    public class FalconECCameraTypeProvider : ICameraTypeProvider<FalconEcCameraDetectorType>
    {
        /// <summary>
        /// Cached result; once it holds anything other than Undefined, Get returns it without
        /// querying the detector again.
        /// </summary>
        private FalconEcCameraDetectorType FalconEcCameraDetectorType { get; set; }

        protected LogMessage Log { get; }

        /// <summary>
        ///   Initializes a new instance of the <see cref="FalconECCameraTypeProvider" /> class.
        /// </summary>
        public FalconECCameraTypeProvider()
        {
            Log = new LogMessage(OneOmp.Constants.LogOriginator, GetType());
        }

        protected virtual FalconEcCameraDetectorType Get<TIomCameraDetector>(TIomCameraDetector iomCameraDetector) where TIomCameraDetector : IIomCameraDetector
        {
            if (FalconEcCameraDetectorType != FalconEcCameraDetectorType.Undefined)
            {
                return FalconEcCameraDetectorType;
            }

            Log.Developer2.Information($"Using {nameof(FalconECCameraTypeProvider)} for Tem Server versions earlier then 7.2.");

            // A null mode list makes the null-conditional yield null, which fails the == true
            // test, so that detector is reported as FALCON3.
            var isFalcon4 = iomCameraDetector.SupportedAcquisitionModes?.Contains(Rendario.Applications.Common.Omp.Interface.Types.CameraAcquisitionMode.ElectronCountingAlignedIntegrating) == true;

            FalconEcCameraDetectorType = isFalcon4 ? FalconEcCameraDetectorType.FALCON4 : FalconEcCameraDetectorType.FALCON3;

            Log.Developer2.Information($"Detected {FalconEcCameraDetectorType} (SupportsContinuousMode: {isFalcon4}).");

            return FalconEcCameraDetectorType;
        }

        /// <summary>
        /// Forwarding to the virtual method lets an override, such as a subclass's, run on
        /// interface calls.
        /// </summary>
        FalconEcCameraDetectorType ICameraTypeProvider<FalconEcCameraDetectorType>.Get<TIomCameraDetector>(TIomCameraDetector iomCameraDetector)
        {
            return Get<TIomCameraDetector>(iomCameraDetector);
        }
    }
}
