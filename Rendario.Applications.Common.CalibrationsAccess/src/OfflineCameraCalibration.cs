/*
 * Supplies fixed camera calibration values without an instrument. Magnification data come from
 * OfflineNominalAndCalibratedMagnifications, keyed by camera name, and only in TEM mode; other
 * modes get 1.0 or an empty list. GetPhysicalPixelSize divides the per-camera pixel size from
 * GetCameraPixelSize by that calibrated magnification. OfflineBasicCalibration obtains its pixel
 * sizes from here through the parent service.
 */
using System;
using Rendario.Common.Types;

namespace Rendario.Applications.Common.CalibrationsAccess.Offline
{
    using Rendario.Applications.Common.Omp.Interface;
    using System.Collections.Generic;
    using System.Drawing;

    internal class OfflineCameraCalibration : OfflineCalibrationBase, ICameraCalibration
    {
        public OfflineCameraCalibration(ICalibrationService parent) : base(parent)
        {
        }

        /// <summary>
        /// Fixed at 512×512 whatever the camera.
        /// </summary>
        public SizeF FlucamReferenceImageSize
        {
            get { return new SizeF(512.0f, 512.0f); }
        }

        /// <summary>
        /// TEM looks up the table by camera name and magnification index. STEM or any other
        /// instrument mode gets 1.0.
        /// </summary>
        public double GetCalibratedMagnification(IMicroscopeImagingContext context)
        {
            double calibratedMag;
            if (context.InstrumentMode == InstrumentMode.TEM)
            {
                calibratedMag = OfflineNominalAndCalibratedMagnifications.GetCalibratedMagnification(context.CameraName, context.MagnificationIndex);
            }
            else
            {
                calibratedMag = 1.0;
            }

            return calibratedMag;

        }

        /// <summary>
        /// Both filters are ignored. TEM returns the whole list for the camera name, and other
        /// modes get a new empty list.
        /// </summary>
        public List<CalibratedMagnification> GetCalibratedMagnifications(IMicroscopeImagingContext context, OpticalModeFilter filter, MagnificationSelectionFilter magFilter)
        {
            if (context.InstrumentMode == InstrumentMode.TEM)
            {
                return OfflineNominalAndCalibratedMagnifications.GetCalibratedMagnifications(context.CameraName) ;
            }

            return new List<CalibratedMagnification>();

        }

        public List<CalibratedMagnification> GetCalibratedMagnifications(IMicroscopeImagingContext context, OpticalModeFilter filter)
        {
            return GetCalibratedMagnifications(context, filter, MagnificationSelectionFilter.AllMagnifications);
        }

        public List<CalibratedMagnification> GetCalibratedMagnifications(IMicroscopeImagingContext context)
        {
            return GetCalibratedMagnifications(context, OpticalModeFilter.AllOpticalModes, MagnificationSelectionFilter.AllMagnifications);
        }

        /// <summary>
        /// These camera lookups return the same constants for any camera: magnification factor 1,
        /// position at the origin, rotation 0, and counts-to-electrons 1 for any binning or high
        /// tension.
        /// </summary>
        public double GetCameraMagnificationFactor(string cameraName)
        {
            return 1.0;
        }

        /// <summary>
        /// Starts from a 10e-6 square pixel and scales it for two specific camera names. Any other
        /// name keeps the base size.
        /// </summary>
        public SizeF GetCameraPixelSize(string cameraName)
        {
            SizeF pixelSize = new SizeF(10.0e-6f, 10.0e-6f);
            // For this name the pixel becomes 10e-6 × 0.99 = 9.9e-6.
            if (cameraName == "Falcon")
            {
                pixelSize.Width *= 0.99f;
                pixelSize.Height *= 0.99f;
            }

            // Telescope magnfiication is 2.05 and need to account for this
            if (cameraName == "Orius")
            {
                // The result here is 10e-6 × 2.05 = 2.05e-5.
                pixelSize.Width *= 2.05f;
                pixelSize.Height *= 2.05f;
            }
            return pixelSize;
        }

        public PointF GetCameraPosition(string cameraName)
        {
            return new PointF(0.0f, 0.0f);
        }

        public double GetCameraRotation(string cameraName)
        {
            return 0;
        }

        public double GetCountsToElectrons(string cameraName, int binning, int highTension)
        {
            return 1.0;
        }

        /// <summary>
        /// Only the camera name from the context is used; both filters are ignored.
        /// </summary>
        public CalibratedMagnification GetNearestCalibratedMagnification(IMicroscopeImagingContext context, int nominalValue, OpticalModeFilter filter, MagnificationSelectionFilter magFilter)
        {
            return OfflineNominalAndCalibratedMagnifications.GetNearestCalibratedMagnification(context.CameraName, nominalValue);
        }

        public CalibratedMagnification GetNearestCalibratedMagnification(IMicroscopeImagingContext context,
            int nominalValue, OpticalModeFilter filter = OpticalModeFilter.AllOpticalModes)
        {
            return GetNearestCalibratedMagnification(context, nominalValue, filter, MagnificationSelectionFilter.AllMagnifications);
        }

        /// <summary>
        /// Ignores the context and returns the desired pixel size as the calibrated one. It pairs
        /// it with a magnification of nominal and calibrated 1 at index 1.
        /// </summary>
        public void GetNearestMagnification(IMicroscopeImagingContext context, double desiredPixelSize,
            out CalibratedMagnification magnification, out double calibratedPixelSize)
        {
            const int index = 1;
            const double nominalMagnification = 1.0;
            const double calibratedMagnification = 1.0;
            var calibratedPx = desiredPixelSize;

            magnification = new CalibratedMagnification(nominalMagnification, calibratedMagnification, index);
            calibratedPixelSize = calibratedPx;
        }

        public SizeF GetPhysicalPixelSize(IMicroscopeImagingContext context)
        {
            // The STEM camera name gets a fixed 10e-6 pixel with no magnification applied. Other
            // names use MagnificationIndex whatever the projector mode.
            if (context.CameraName == "STEM")
            {
                return new SizeF(10.0e-6f, 10.0e-6f);
            }

            var magIndex = context.MagnificationIndex;
            var calibratedMagnification = OfflineNominalAndCalibratedMagnifications.GetCalibratedMagnification(context.CameraName, magIndex);
            if (calibratedMagnification == 0)
            {
                calibratedMagnification = 1;
            }
            var pixelSize = GetCameraPixelSize(context.CameraName);
            // Camera pixel divided by calibrated magnification. Example: 10e-6 at 1000x gives
            // 1e-8. A magnification of 0 is treated as 1, leaving the camera pixel unscaled.
            var scaledSize = new SizeF((float)(pixelSize.Width / calibratedMagnification), (float)(pixelSize.Height / calibratedMagnification));
            return scaledSize;
        }

        /// <summary>
        /// True for any context and calibration type.
        /// </summary>
        public bool IsCalibrated(IMicroscopeImagingContext context, CameraCalibrationType calType)
        {
            return true;
        }

        public SizeF ScaleFromFluCamReferenceImageSize(SizeF pixelVector, Size imageSize)
        {
            throw new NotImplementedException();
        }

        public SizeF ScaleToFluCamReferenceImageSize(SizeF pixelVector, Size imageSize)
        {
            throw new NotImplementedException();
        }
    }

}
