/*
 * Extends the fractionating parameters with electron counting, adding one key,
 * ElectronCountingEnabled, to the same round trip through the camera-specific input dictionary
 * after the base class has handled its keys. ICountingParams exposes counting, the inherited
 * alignment and super-resolution values, and a pixel size that this class neither reads from nor
 * writes to the dictionary.
 */
using System;
using System.Drawing;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.SharedObjects;

using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Camera
{
    using Acquisition = Rendario.SharedObjects.Acquisition;
    /// <summary>
    /// Abstract Camera Acquisition Params to be used with cameras that support fractionation and counting, i.e K2.
    /// </summary>
    public abstract class FractionatingAndDirectDetectionAcqParams<TIomCameraDetector, TCameraDetector> : FractionatingAcqParams<TIomCameraDetector, TCameraDetector>, ICountingParams
        where TIomCameraDetector : class, IIomCameraDetector
        where TCameraDetector : class, ICameraDetector
    {
        /// <summary>
        /// Both are virtual, so subclasses may back them elsewhere; the interface members at the
        /// end forward to whatever the overrides return.
        /// </summary>
        protected virtual bool ElectronCounting { get; set; }
        protected virtual SizeF PixelSize { get; set; }

        /// <summary>
        /// Creates FractionatingAndDirectDetectionAcqParams
        /// </summary>
        /// <param name="iomCameraDetector">IIomCameraDetector</param>
        /// <param name="cameraDetector">ICameraDetector</param>
        protected FractionatingAndDirectDetectionAcqParams(TIomCameraDetector iomCameraDetector, TCameraDetector cameraDetector) : base(iomCameraDetector, cameraDetector)
        {
        }

        /// <summary>
        /// Initializes Detector specific acquisition settings.
        /// </summary>
        /// <param name="acquisitionSettings">Shared acquisition settings</param>
        protected override void FromSharedAcquisition(Acquisition acquisitionSettings)
        {
            // Runs the base first, so the three fractionation keys are applied, or their errors
            // thrown, before the counting key is read.
            base.FromSharedAcquisition(acquisitionSettings);

            var camSpecificInput = acquisitionSettings.Camera.CameraSpecificInput;
            if (camSpecificInput == null)
            {
                return;
            }

            // A missing key keeps the current value; Convert.ToBoolean turns a nonzero number into
            // true and parses strings such as "false" case-insensitively.
            if (camSpecificInput.TryGetValue("ElectronCountingEnabled", out var electronCountingEnabled))
            {
                try
                {
                    ElectronCounting = Convert.ToBoolean(electronCountingEnabled);
                }
                catch (InvalidCastException e)
                {
                    throw new InvalidOperationException(String.Format("Invalid data in camera specific input ({0})", "ElectronCountingEnabled"), e);
                }
            }
        }

        /// <summary>
        /// Returns shared acquisition settings.
        /// </summary>
        /// <returns>Shared acquisition settings</returns>
        protected override Acquisition ToSharedAcquisition()
        {
            // The base has already filled its keys, so this adds a fourth to the same dictionary.
            var acquisitionSettings = base.ToSharedAcquisition();

            var camSpecificInput = acquisitionSettings.Camera.CameraSpecificInput;
            // An existing entry is kept; only a missing key is filled, with the current property.
            if (!camSpecificInput.ContainsKey("ElectronCountingEnabled"))
            {
                bool electronCounting = ElectronCounting;
                camSpecificInput["ElectronCountingEnabled"] = electronCounting;
            }

            return acquisitionSettings;
        }

        /// <summary>
        /// Alignment and super-resolution reach the same backing properties as
        /// IFractionatingParams, so a value set through either interface is seen by both and by the
        /// dictionary round trip.
        /// </summary>
        bool ICountingParams.ElectronCounting { get => ElectronCounting; set => ElectronCounting = value; }
        bool ICountingParams.AlignIntegratedImage { get => AlignIntegratedImage; set => AlignIntegratedImage = value; }
        int ICountingParams.StoredSuperResolutionFactor { get => StoredSuperResolutionFactor; set => StoredSuperResolutionFactor = value; }
        /// <summary>
        /// PixelSize is only set and read through this interface.
        /// </summary>
        SizeF ICountingParams.PixelSize { get => PixelSize; set => PixelSize = value; }
    }
}
