/*
 * Exposes the detector's shuttering mode and its available modes. Nothing is cached: every read
 * and write goes straight to the detector. The setter refuses a mode the detector does not list as
 * available, throwing CameraShutteringParamsException.
 */
using Rendario.Applications.Common.Omp.Interface;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Common.Types;
using Core.Shared.Utilities.Models;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.Generic.Camera
{
    public class CameraShutteringParams : InitializableModel, ICameraShutteringParams
    {
        protected IIomCameraDetector IomCameraDetector { get; }

        protected ShutteringMode[] SupportedShutteringModes => IomCameraDetector.AvailableShutteringModes;

        protected ShutteringMode ShutteringMode
        {
            get => IomCameraDetector.ShutteringMode;
            set => IomCameraDetector.ShutteringMode = value;
        }

        public CameraShutteringParams(IIomCameraDetector iomCameraDetector)
        {
            IomCameraDetector = iomCameraDetector;
        }

        /// <summary>
        /// The mode is read from the detector and assigned through the property, whose setter
        /// writes it back. Initialization therefore resends the current mode to the detector once.
        /// </summary>
        protected override void Initialize()
        {
            ShutteringMode = IomCameraDetector.ShutteringMode;
        }

        #region ICameraShutteringParams Interface

        /// <summary>
        /// The detector's array is handed out as the IList, which works because arrays implement
        /// IList&lt;T&gt;.
        /// </summary>
        IList<ShutteringMode> ICameraShutteringParams.SupportedShutteringModes => EnsureInitialized(() => SupportedShutteringModes);

        ShutteringMode ICameraShutteringParams.ShutteringMode
        {
            get => EnsureInitialized(() => ShutteringMode);
            // Validation reads AvailableShutteringModes again at the time of the call, so the
            // check follows the detector's current list.
            set => EnsureInitialized(() => {
                if(!SupportedShutteringModes.Contains(value))
                {
                    throw new CameraShutteringParamsException($"Shuttering mode is not supported '{value}'.");
                }

                ShutteringMode = value;
            });
        }

        #endregion
    }
}
