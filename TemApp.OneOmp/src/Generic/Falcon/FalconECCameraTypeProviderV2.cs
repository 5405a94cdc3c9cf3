/*
 * Replaces the base detection: a detector whose commercial name equals the Falcon 4 constant is
 * FALCON4, and any other name gives FALCON3.
 */
namespace TemApp.OneOmp.Generic.Falcon
{
    using TemApp.OneOmp.Interfaces;
    using Rendario.Applications.Common.Omp.Interface;

    public class FalconECCameraTypeProviderV2 : FalconECCameraTypeProvider
    {
        /// <summary>
        /// This private cache hides the base one, and the override never calls the base Get.
        /// </summary>
        private FalconEcCameraDetectorType FalconEcCameraDetectorType { get; set; }

        protected override FalconEcCameraDetectorType Get<TIomCameraDetector>(TIomCameraDetector iomCameraDetector)
        {
            if (FalconEcCameraDetectorType != FalconEcCameraDetectorType.Undefined)
            {
                return FalconEcCameraDetectorType;
            }

            Log.Developer2.Information($"Using {nameof(FalconECCameraTypeProviderV2)} for Tem Server 7.2 and later.");

            // The string comparison is exact and case-sensitive, so a name that differs only in
            // letter case gives FALCON3.
            FalconEcCameraDetectorType = iomCameraDetector.CommercialName == Constants.CommercialNameFalcon4
                ? FalconEcCameraDetectorType.FALCON4
                : FalconEcCameraDetectorType.FALCON3;

            Log.Developer2.Information($"Detected {FalconEcCameraDetectorType} (Commercial Name: {iomCameraDetector.CommercialName}).");

            return FalconEcCameraDetectorType;
        }
    }
}
