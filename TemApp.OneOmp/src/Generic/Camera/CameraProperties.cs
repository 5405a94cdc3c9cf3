/*
 * Reports fixed detector capabilities: pixel size, insertability, dose sensitivity, correction
 * modes and readout areas. Each value is read straight from the detector on every access, with
 * nothing cached. Every value passes through a protected virtual property, so a subclass can
 * replace one capability. The explicit ICameraProperties members only forward to those properties.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Applications.Common.Types;
using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Camera
{
    public class CameraProperties : ICameraProperties
    {
        protected IIomCameraDetector IomCameraDetector { get; }

        protected virtual IVector PixelSize => IomCameraDetector.PixelSize;

        protected virtual bool Insertable => IomCameraDetector.Insertable;

        protected virtual bool DoseSensitive => IomCameraDetector.DoseSensitive;

        protected virtual CorrectionMode[] SupportedCorrectionModes => IomCameraDetector.SupportedCorrectionModes;

        protected virtual CameraReadoutArea[] SupportedReadoutAreas => IomCameraDetector.SupportedReadoutAreas;

        public CameraProperties(IIomCameraDetector iomCameraDetector)
        {
            IomCameraDetector = iomCameraDetector.ThrowWhenNull(nameof(iomCameraDetector));
        }

        #region ICameraProperties Interface

        /// <summary>
        /// Interface callers go through the virtual properties, so they see any subclass override
        /// rather than the raw detector value.
        /// </summary>
        IVector ICameraProperties.PixelSize => PixelSize;

        bool ICameraProperties.Insertable => Insertable;

        bool ICameraProperties.DoseSensitive => DoseSensitive;

        CorrectionMode[] ICameraProperties.SupportedCorrectionModes => SupportedCorrectionModes;

        CameraReadoutArea[] ICameraProperties.SupportedReadoutAreas => SupportedReadoutAreas;

        #endregion
    }
}
