namespace TemApp.OneOmp.Generic.Ceta
{
    using Acquisition = Rendario.SharedObjects.Acquisition;
    using System;
    using Core.Shared.Utilities.Extensions;
    using Rendario.Applications.Common.Omp.Interface;
    using Rendario.Applications.Common.Omp.Interface.Interface;
    using Rendario.Applications.Common.Omp.Interface.Types;
    using Rendario.SharedObjects;
    using OneOmp.Generic.Camera;
    using OneOmp.Interfaces;

    /// <summary>Represents parameters of a CETA-F acquisition and object for their sharing between entities involved in the acquisition (clients and servers).</summary>
    public class CetaFAcqParams : FractionatingAcqParams<IIomCetaFCameraDetector, ICetaFCameraDetector>, ICetaFAcqParams
    {
        /// <summary>Gets the number of frames to record.</summary>
        /// <value>The number of frames to record.</value>
        protected override int NumberOfFrames { get; set; }

        /// <summary>Initializes a new instance of the <see cref="T:TemApp.OneOmp.Generic.Ceta.CetaFAcqParams" /> class.</summary>
        /// <param name="iomCameraDetector">The IOM camera detector.</param>
        /// <param name="cameraDetector">The OMP camera detector.</param>
        public CetaFAcqParams(IIomCetaFCameraDetector iomCameraDetector, ICetaFCameraDetector cameraDetector) : base(iomCameraDetector, cameraDetector)
        {
        }

        /// <summary>Gets the number of frames to record.</summary>
        /// <returns>The number of frames to record.</returns>
        protected override int GetNumberOfFrames()
        {
            // Stores the frame count returned by the detector after it revises the context, so the
            // property holds the last computed value.
            return NumberOfFrames = CameraDetector.ReviseContextAndGetNumberOfFrames(this);
        }

        /// <summary>Initializes parameters of camera/detector-specific acquisition, such as such as chamber cover, exposure time or sub-area.</summary>
        /// <param name="acquisitionSettings">Acquisition settings.</param>
        protected override void FromSharedAcquisition(Acquisition acquisitionSettings)
        {
            // Done before the base call so that the fixed readout area is already set when the
            // base class reads the remaining settings.
            if (acquisitionSettings.Camera.CameraSpecificInput.ContainsKey("FixedReadoutArea"))
            {
                // Throws InvalidCastException if the value is not a string, and ArgumentException
                // if it names no CameraReadoutArea member; the match is case-sensitive.
                var fixedReadoutArea = (string) acquisitionSettings.Camera.CameraSpecificInput["FixedReadoutArea"];
                var readoutArea = (CameraReadoutArea) Enum.Parse(typeof(CameraReadoutArea), fixedReadoutArea);
                Readout.FixedReadoutArea = readoutArea;
            }

            base.FromSharedAcquisition(acquisitionSettings);
        }

        /// <summary>Fills acquisition settings by parameters of camera/detector-specific acquisition, such as such as chamber cover, exposure time or sub-area.</summary>
        /// <returns>The acquisition settings.</returns>
        protected override Acquisition ToSharedAcquisition()
        {
            var acquisitionSettings = base.ToSharedAcquisition();

            // The value is written only when the key already exists, so settings that lack
            // FixedReadoutArea never gain it.
            if (acquisitionSettings.Camera.CameraSpecificInput.ContainsKey("FixedReadoutArea"))
            {
                acquisitionSettings.Camera.CameraSpecificInput["FixedReadoutArea"] = Readout.FixedReadoutArea.ToString();
            }

            return acquisitionSettings;
        }

        #region ICetaFAcqParams

        /// <summary>Gets the CETA-F camera detector.</summary>
        /// <value>The CETA-F camera detector.</value>
        ICetaFCameraDetector ICetaFAcqParams.CetaFCameraDetector => CameraDetector;

        #endregion
    }
}
