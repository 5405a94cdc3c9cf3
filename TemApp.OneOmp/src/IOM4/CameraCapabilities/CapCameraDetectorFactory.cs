/*
 * Chooses which camera detector wrapper to build for a device. When the configuration enables the
 * capability feature for a camera family and the device reports that it supports camera
 * capabilities, it builds a capability-based wrapper; otherwise it defers to the base factory. For
 * Ceta cameras, CreateConcreteCameraDetector leads to CreateCetaFCameraDetector, which wraps the
 * result of CreateIomCetaFCameraDetector. For Falcon EC cameras, the choice is made in the
 * CreateIomFalconECCameraDetector override.
 */
using Rendario.Applications.Common.Omp.Interface;
using FlucamClientCLRWrapper;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Generic.Ceta;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Ceta;
using TemApp.OneOmp.IOM4.Falcon;
using IomAcquisitionCameraRCW;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class CapCameraDetectorFactory : CameraDetectorFactory
    {
        public CapCameraDetectorFactory(IDisposeStack disposeStack, IPlatformAccess platformAccess,
            IInstrument instrument, ICameraTypeProvider<FalconEcCameraDetectorType> falconECCameraTypeProvider,
            ICameraTypeProvider<BioQuantumCameraDetectorType> bioQuantumCameraTypeProvider,
            IFlucamAvailabilityProvider flucamAvailabilityProvider,
            IEfFalconServiceAvailabilityProvider efFalconServiceAvailabilityProvider)
            : base(disposeStack, platformAccess, instrument, falconECCameraTypeProvider,
                bioQuantumCameraTypeProvider, flucamAvailabilityProvider, efFalconServiceAvailabilityProvider)
        {
        }

        /// <summary>
        /// Virtual, so subclasses can supply a different low-level Ceta wrapper while keeping the
        /// outer CetaFCameraDetector composition.
        /// </summary>
        protected virtual IIomCetaFCameraDetector CreateIomCetaFCameraDetector(ICeta iomCameraDetector)
        {
            return new IomCetaFCapCameraDetector(DisposeStack, PlatformAccess, Instrument, iomCameraDetector);
        }

        protected virtual ICetaFCameraDetector CreateCetaFCameraDetector(ICeta iomCeta)
        {
            return new CetaFCameraDetector(DisposeStack, Instrument, CreateIomCetaFCameraDetector(iomCeta));
        }

        protected override IIomFalconECCameraDetector CreateIomFalconECCameraDetector(IFalconEC iomCameraDetector)
        {
            // Both conditions must hold. For example, a capability-capable Falcon EC still gets
            // the base wrapper when the configuration flag is off.
            if (PlatformAccess.ConfigHelper.IsCapFalconFeatureEnabled() && iomCameraDetector.SupportsCameraCapabilities())
            {
                return new IomFalconECCapCameraDetector(DisposeStack, PlatformAccess, Instrument, iomCameraDetector);
            }

            return base.CreateIomFalconECCameraDetector(iomCameraDetector);
        }

        protected override ICameraDetector CreateConcreteCameraDetector(ICameraDetector2 iomCameraDetector2)
        {
            ICeta iomCeta;

            switch (iomCameraDetector2)
            {
                // The guard makes a Ceta camera that fails either check fall through to default,
                // so it takes the base path exactly as a non-Ceta camera would.
                case ICeta iomCetaCam when
                    PlatformAccess.ConfigHelper.IsCapCetaFeatureEnabled() &&
                    iomCetaCam.SupportsCameraCapabilities():
                    {
                        iomCeta = iomCetaCam;
                        break;
                    }
                default:
                    {
                        // Returning here leaves iomCeta unassigned, which is why only the matched
                        // case reaches the line after the switch.
                        return base.CreateConcreteCameraDetector(iomCameraDetector2);
                    }
            }

            return CreateCetaFCameraDetector(iomCeta);
        }
    }
}
