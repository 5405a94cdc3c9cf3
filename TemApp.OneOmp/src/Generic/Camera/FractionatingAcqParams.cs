/*
 * Abstract acquisition parameters for fractionating cameras that carry three values,
 * integrated-image alignment, super-resolution factor and fractionation type, to and from the
 * camera-specific input dictionary of the shared Acquisition. FromSharedAcquisition lets the base
 * class read its part first, then copies each key that is present into its property, wrapping cast
 * failures in an InvalidOperationException that names the key. ToSharedAcquisition lets the base
 * build the settings, then writes each key only when it is absent, so an existing entry wins over
 * the property. Explicit IFractionatingParams members forward to the protected properties, and
 * subclasses supply the frame count.
 */
using System;

using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.SharedObjects;

using Core.Shared.Utilities.Extensions;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Camera
{
    using Acquisition = Rendario.SharedObjects.Acquisition;
    /// <summary>
    /// Abstract Camera Acquisition Params to be used with fractionating cameras, i.e Bio-Quantum.
    /// </summary>
    public abstract class FractionatingAcqParams<TIomCameraDetector, TCameraDetector> : CameraAcqParams<TIomCameraDetector, TCameraDetector>, IFractionatingParams
        where TIomCameraDetector : class, IIomCameraDetector
        where TCameraDetector : class, ICameraDetector
    {
        /// <summary>
        /// Subclasses supply the frame count; IFractionatingParams exposes it read-only, both as
        /// this property and through GetNumberOfFrames.
        /// </summary>
        protected abstract Int32 NumberOfFrames { get; set; }
        protected abstract Int32 GetNumberOfFrames();
        protected virtual Boolean AlignIntegratedImage { get; set; }
        public virtual Int32 StoredSuperResolutionFactor { get; set; }
        protected virtual IFractionationType FractionationType { get; set; }
        protected virtual IImageStorageParameters FractionStorageParameters { get; set; }
        protected virtual IImageStorageParameters IntegratedImageStorageParameters { get; set; }

        /// <summary>
        /// Creates FractionatingAcqParams
        /// </summary>
        /// <param name="iomCameraDetector">IIomCameraDetector</param>
        /// <param name="cameraDetector">ICameraDetector</param>
        protected FractionatingAcqParams(TIomCameraDetector iomCameraDetector, TCameraDetector cameraDetector) : base(iomCameraDetector, cameraDetector)
        {
        }

        /// <summary>
        /// Initializes Detector specific acquisition settings.
        /// </summary>
        /// <param name="acquisitionSettings">Shared acquisition settings</param>
        protected override void FromSharedAcquisition(Acquisition acquisitionSettings)
        {
            base.FromSharedAcquisition(acquisitionSettings);

            var camSpecificInput = acquisitionSettings.Camera.CameraSpecificInput;
            // With no camera-specific input, these properties keep their current values and only
            // the base class's settings are applied.
            if (camSpecificInput == null)
            {
                return;
            }

            // A missing key leaves the property as it was. Only InvalidCastException is wrapped;
            // other conversion errors, such as FormatException for a non-boolean string, pass
            // through unchanged.
            if (camSpecificInput.TryGetValue("AlignIntegratedImageEnabled", out var alignEnableObj))
            {
                try
                {
                    AlignIntegratedImage = Convert.ToBoolean(alignEnableObj);
                }
                catch (InvalidCastException e)
                {
                    throw new InvalidOperationException(String.Format("Invalid data in camera specific input ({0})", "AlignIntegratedImageEnabled"), e);
                }
            }

            if (camSpecificInput.TryGetValue("SuperResolutionFactor", out var superResolutionFactor))
            {
                try
                {
                    // Convert.ToInt32 rounds fractional numbers to the nearest even integer, so
                    // 2.5 gives 2 and 3.5 gives 4; numeric strings such as "2" are parsed.
                    StoredSuperResolutionFactor = Convert.ToInt32(superResolutionFactor);
                }
                catch (InvalidCastException e)
                {
                    throw new InvalidOperationException(String.Format("Invalid data in camera specific input ({0})", "SuperResolutionFactor"), e);
                }
            }

            if (camSpecificInput.TryGetValue("FractionationSettings", out var fractionationSettings))
            {
                try
                {
                    // A plain cast, not a conversion: the stored object must already implement
                    // IFractionationType, and a null entry sets the property to null.
                    FractionationType = (IFractionationType)fractionationSettings;
                }
                catch (InvalidCastException e)
                {
                    throw new InvalidOperationException(String.Format("Invalid data in camera specific input ({0})", "FractionationSettings"), e);
                }
            }
        }

        /// <summary>
        /// Returns shared acquisition settings.
        /// </summary>
        /// <returns>Shared acquisition settings</returns>
        protected override Acquisition ToSharedAcquisition()
        {
            var acquisitionSettings = base.ToSharedAcquisition();

            // Unlike FromSharedAcquisition there is no null check here, so the base must return a
            // dictionary.
            var camSpecificInput = acquisitionSettings.Camera.CameraSpecificInput;
            if (!camSpecificInput.ContainsKey("AlignIntegratedImageEnabled"))
            {
                // Alignment and super-resolution are filled from the current property values.
                var integratedImageAlignment = AlignIntegratedImage;
                camSpecificInput["AlignIntegratedImageEnabled"] = integratedImageAlignment;
            }

            if (!camSpecificInput.ContainsKey("SuperResolutionFactor"))
            {
                var superResolutionFactor = StoredSuperResolutionFactor;
                camSpecificInput["SuperResolutionFactor"] = superResolutionFactor;
            }

            if (!camSpecificInput.ContainsKey("FractionationSettings"))
            {
                // Fractionation is filled from the current property too, which may be null.
                camSpecificInput["FractionationSettings"] =
                    FractionationType;
            }

            return acquisitionSettings;
        }

        /// <summary>
        /// Interface members forward to the protected virtual properties, so subclass overrides
        /// also apply to callers that use IFractionatingParams.
        /// </summary>
        IFractionationType IFractionatingParams.FractionationType { get => FractionationType; set => FractionationType = value; }
        IImageStorageParameters IFractionatingParams.FractionStorageParameters { get => FractionStorageParameters; set => FractionStorageParameters = value; }
        IImageStorageParameters IFractionatingParams.IntegratedImageStorageParameters { get => IntegratedImageStorageParameters; set => IntegratedImageStorageParameters = value; }
        int IFractionatingParams.NumberOfFrames => NumberOfFrames;
        int IFractionatingParams.GetNumberOfFrames() => GetNumberOfFrames();
    }
}
