/*
 * Converts UI-level acquisition settings into the forms the acquisition tasks take. A detector
 * name becomes a SharedObjects.ScanningDetector, checked against the instrument's STEM detectors.
 * A requested image size becomes an integer binning factor relative to the widest supported scan
 * resolution. TEM settings are copied into a SharedObjects.Acquisition. Both lookups query
 * OmpFactory.Instrument when called, so their results follow the instrument's current detector
 * list and supported resolutions.
 */
using System;
using System.Linq;

namespace Rendario.Applications.AutoFunctionsInterface.BusinessLogic.AutoFunctions
{
    internal static class Conversions
    {
        public static SharedObjects.ScanningDetector GetScanningDetectorByName(string scanDetectorName)
        {
            if (string.IsNullOrEmpty(scanDetectorName))
            {
                throw new ArgumentException("No scanning detector name specified.");
            }

            // Name is assigned only when an instrument STEM detector's name matches exactly with
            // case-sensitive ==; otherwise the object is returned without its Name ever being set
            // here.
            var scanningDetector = new SharedObjects.ScanningDetector();
            var scanningDetectors = Common.Omp.Interface.OmpFactory.Instrument.Detectors.StemDetectors;
            if(scanningDetectors.Any(s => s.Name == scanDetectorName))
            {
                scanningDetector.Name = scanDetectorName;
            }
            return scanningDetector;
        }

        public static int GetBinningByResolution(System.Drawing.Size resolution)
        {
            // Only Width is checked and used; Height plays no part in the result.
            if (resolution.Width == 0)
            {
                throw new ArgumentException("No resolution specified.");
            }
            
            var supportedResolutions = Common.Omp.Interface.OmpFactory.Instrument.Acquisition.GetSupportedScanningResolutions();

            long maxResolution = 0;
            // Finds the largest X among the supported resolutions; with an empty list it stays 0
            // and the method returns 0.
            foreach (var res in supportedResolutions)
            {
                if (res.X > maxResolution)
                {
                    maxResolution = (long)res.X;
                }
            }

            // Integer division truncates: a widest resolution of 4096 with a requested width of
            // 1024 gives 4, and a requested width of 1000 also gives 4.
            return Convert.ToInt32(maxResolution / resolution.Width);
        }

        public static SharedObjects.Acquisition ToSharedObjectsAcquisition(this Functions.Autofunctions.TemAcquisitionSettings acquisitionSettings)
        {
            var sharedObjectsAcquisition = new SharedObjects.Acquisition();
            sharedObjectsAcquisition.Camera.Name = acquisitionSettings.Camera;

            // The single binning value from the settings is applied to both axes.
            sharedObjectsAcquisition.Camera.Binning = new System.Drawing.Point(
                acquisitionSettings.Binning,
                acquisitionSettings.Binning);

            sharedObjectsAcquisition.Camera.ExposureTime = acquisitionSettings.ExposureTime;
            sharedObjectsAcquisition.Camera.PreExposureTime = acquisitionSettings.PreExposureTime;
            sharedObjectsAcquisition.Camera.PreExposurePauseTime = acquisitionSettings.PreExposurePauseTime;

            sharedObjectsAcquisition.Camera.ReadoutArea = new System.Drawing.Rectangle(
                acquisitionSettings.ReadOutArea.X,
                acquisitionSettings.ReadOutArea.Y,
                acquisitionSettings.ReadOutArea.Width,
                acquisitionSettings.ReadOutArea.Height);

            // The camera-specific input keys are written only for cameras that IsCetaCamera
            // accepts; other cameras get none of them.
            if (IsCetaCamera(acquisitionSettings.Camera))
            {
                sharedObjectsAcquisition.Camera.CameraSpecificInput["CetaNoiseReductionEnabled"] = acquisitionSettings.NoiseReduction;
                sharedObjectsAcquisition.Camera.CameraSpecificInput["CetaFramesSummed"] = acquisitionSettings.FramesSummed;
            }

            return sharedObjectsAcquisition;
        }

        private static bool IsCetaCamera(string name)
        {
            // Case-insensitive substring test, so a name containing those letters anywhere, in any
            // casing, matches.
            return name.ToLower().Contains("ceta");
        }
    }
}
