/*
 * Turns acquisition-layer camera objects into application camera detectors, keeping one detector
 * per camera name. CreateDetector overrides the base factory hook. It drops objects that are not
 * cameras and returns any detector already registered under the same name. Otherwise it dispatches
 * on the object's runtime interface to a creation method for that kind of camera. Most of these
 * methods build two layers: an Iom wrapper around the raw object, then a detector that wraps it.
 * The BioQuantum path builds a single class instead. Every step is virtual, so a subclass can
 * replace any layer. Ceta and Flucam cameras yield null when their availability or server-version
 * checks fail.
 */
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Interface;
using IomAcquisitionCameraRCW;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Generic.Camera;
using TemApp.OneOmp.Generic.Ceta;
using TemApp.OneOmp.Generic.Falcon;
using TemApp.OneOmp.Generic.Flucam;
using TemApp.OneOmp.Generic.Gatan;
using TemApp.OneOmp.IOM4.Camera;
using TemApp.OneOmp.IOM4.Ceta;
using TemApp.OneOmp.IOM4.Falcon;
using TemApp.OneOmp.IOM4.Flucam;
using TemApp.OneOmp.IOM4.Gatan;
using TemApp.OneOmp.Interfaces;

namespace TemApp.OneOmp.IOM4
{
    public class CameraDetectorFactory : DetectorFactoryBase<ICameraDetector>, ICameraDetectorFactory
    {
        /// <summary>
        /// Handed to each FalconECCameraDetector this factory builds and used nowhere else here.
        /// </summary>
        private ICameraTypeProvider<FalconEcCameraDetectorType> FalconECCameraTypeProvider { get; }
        /// <summary>
        /// Asked on each BioQuantum creation for the camera type, which then selects the detector
        /// class.
        /// </summary>
        private ICameraTypeProvider<BioQuantumCameraDetectorType> BioQuantumCameraTypeProvider { get; }
        /// <summary>
        /// When its IsAvailable is false, no Flucam detector is created.
        /// </summary>
        private IFlucamAvailabilityProvider FlucamAvailabilityProvider { get; }
        /// <summary>
        /// Its IsAvailable flag and CameraName together decide whether a Ceta camera is skipped.
        /// </summary>
        private IEfFalconServiceAvailabilityProvider EFFalconServiceAvailabilityProvider { get; }

        public CameraDetectorFactory(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument,
            ICameraTypeProvider<FalconEcCameraDetectorType> falconECCameraTypeProvider,
            ICameraTypeProvider<BioQuantumCameraDetectorType> bioQuantumCameraTypeProvider,
            IFlucamAvailabilityProvider flucamAvailabilityProvider,
            IEfFalconServiceAvailabilityProvider efFalconServiceAvailabilityProvider)
            : base(disposeStack, platformAccess, instrument)
        {
            FalconECCameraTypeProvider = falconECCameraTypeProvider;
            BioQuantumCameraTypeProvider = bioQuantumCameraTypeProvider;
            FlucamAvailabilityProvider = flucamAvailabilityProvider;
            EFFalconServiceAvailabilityProvider = efFalconServiceAvailabilityProvider;
        }

        /// <summary>
        /// The Iom-prefixed creators wrap the raw object with the dispose stack, platform access
        /// and instrument. Most creators further down wrap that result again, so overriding one of
        /// these changes the inner layer of every detector of that kind.
        /// </summary>
        protected virtual IIomCameraDetector CreateIomCameraDetector(ICameraDetector2 iomCameraDetector)
        {
            return new IomCameraDetector(DisposeStack, PlatformAccess, Instrument, iomCameraDetector);
        }

        protected virtual IIomCetaCameraDetector CreateIomCetaCameraDetector(ICeta iomCameraDetector)
        {
            return new IomCetaCameraDetector(DisposeStack, PlatformAccess, Instrument, iomCameraDetector);
        }

        protected virtual IIomFalconECCameraDetector CreateIomFalconECCameraDetector(IFalconEC iomCameraDetector)
        {
            return new IomFalconECCameraDetector(DisposeStack, PlatformAccess, Instrument, iomCameraDetector);
        }

        protected virtual IIomBioQuantumCameraDetector CreateIomBioQuantumCameraDetector(IGatanDirectDetectionCamera iomCameraDetector)
        {
            return new IomBioQuantumCameraDetector(DisposeStack, PlatformAccess, Instrument, iomCameraDetector);
        }

        protected virtual IIomFlucamCameraDetector CreateIomFlucamCameraDetector(IFlucam iomCameraDetector)
        {
            return new IomFlucamCameraDetector(DisposeStack, PlatformAccess, Instrument, iomCameraDetector);
        }

        protected virtual ICameraDetector CreateGenericCameraDetector(ICameraDetector2 iomCameraDetector)
        {
            return new GenericCameraDetector(DisposeStack, Instrument, CreateIomCameraDetector(iomCameraDetector));
        }

        protected virtual ICetaCameraDetector CreateCetaCameraDetector(ICeta iomCeta)
        {
            // A Ceta is skipped only when both conditions hold: the EF Falcon service is
            // unavailable and this camera's name equals the service's CameraName. For example,
            // service down and names equal gives null, while service down with a different name
            // still builds a detector.
            if (EFFalconServiceAvailabilityProvider.IsAvailable || iomCeta.Name != EFFalconServiceAvailabilityProvider.CameraName)
            {
                var result = new CetaCameraDetector(DisposeStack, Instrument, CreateIomCetaCameraDetector(iomCeta));
                return result;
            }
            return null;
        }

        protected virtual IFalconECCameraDetector CreateFalconECCameraDetector(IFalconEC iomFalconEC)
        {
            var  result = new FalconECCameraDetector(DisposeStack, Instrument,
                CreateIomFalconECCameraDetector(iomFalconEC), FalconECCameraTypeProvider);
            return result;
        }

        protected virtual IBioQuantumCameraDetector CreateBioQuantumCameraDetector(IGatanDirectDetectionCamera iomGatan)
        {
            IBioQuantumCameraDetector result;
            var iomBioQuantumCameraDetector = CreateIomBioQuantumCameraDetector(iomGatan);
            // The Iom wrapper is built first because the type provider is queried with it rather
            // than with the raw camera.
            var bioQuantumCameraDetectorType = BioQuantumCameraTypeProvider.Get(iomBioQuantumCameraDetector);
            // The newer classes need IGatanDirectDetectionCamera3 support plus either a K3, or a
            // K2 on a server at or above TEM76. So a K2 on an older server, or any camera lacking
            // that interface, falls to BioQuantumCameraDetectorK2.
            if (iomBioQuantumCameraDetector.Supports<IGatanDirectDetectionCamera3>().IsSuccess
                && (bioQuantumCameraDetectorType == BioQuantumCameraDetectorType.K3
                    || (bioQuantumCameraDetectorType == BioQuantumCameraDetectorType.K2 && Instrument.Configuration.TemServerVersion >= Constants.TEM76)))
            {
                // Within this branch the server version picks the class: the DMP variant at or
                // above TEM72, otherwise the plain BioQuantumCameraDetector.
                result = Instrument.Configuration.TemServerVersion >= Constants.TEM72
                    ? (IBioQuantumCameraDetector)new BioQuantumCameraDetectorWithDMP(DisposeStack, PlatformAccess, Instrument, iomBioQuantumCameraDetector, bioQuantumCameraDetectorType)
                    : (IBioQuantumCameraDetector)new BioQuantumCameraDetector(DisposeStack, PlatformAccess, Instrument, iomBioQuantumCameraDetector, bioQuantumCameraDetectorType);
            }
            else
            {
                result = new BioQuantumCameraDetectorK2(DisposeStack, PlatformAccess, Instrument, iomBioQuantumCameraDetector);
            }
            Log.Developer1.Information($"Using {result.GetType().FullName} for {bioQuantumCameraDetectorType}.");
            return result;
        }

        protected virtual ICameraDetector CreateOneViewCameraDetector(ICameraDetector2 iomCameraDetector)
        {
            return new OneViewCameraDetector(DisposeStack, Instrument, CreateIomCameraDetector(iomCameraDetector));
        }

        protected virtual IFluCamDetector CreateFlucamCameraDetector(IFlucam iomFlucam)
        {
            // Returns null when Flucam is unavailable or the server version is below TEM72.
            if (!FlucamAvailabilityProvider.IsAvailable || !(Instrument.Configuration.TemServerVersion >= Constants.TEM72))
                return null;
            return new FlucamCameraDetector(DisposeStack, Instrument, CreateIomFlucamCameraDetector(iomFlucam));
        }

        protected virtual ICameraDetector CreateConcreteCameraDetector(ICameraDetector2 iomCameraDetector2)
        {
            // Cases are tried top to bottom, so an object implementing several of these interfaces
            // gets the first match. For example, one that is both IFalconEC and ICeta becomes a
            // Falcon EC detector.
            switch (iomCameraDetector2)
            {
                case IFalconEC iomFalconEC:
                    return CreateFalconECCameraDetector(iomFalconEC);
                case ICeta iomCeta:
                    return CreateCetaCameraDetector(iomCeta);
                case IGatanDirectDetectionCamera iomGatan:
                    return CreateBioQuantumCameraDetector(iomGatan);
                case IFlucam iomFlucam:
                    return CreateFlucamCameraDetector(iomFlucam);
                default:
                    // Any other camera whose name contains the OneView constant, ignoring case,
                    // gets the OneView detector. The null check keeps a null input from failing on
                    // Name and sends it down the generic path.
                    if (iomCameraDetector2 != null && iomCameraDetector2.Name.ContainsIgnoreCase(Constants.OneView))
                        return CreateOneViewCameraDetector(iomCameraDetector2);
                    return CreateGenericCameraDetector(iomCameraDetector2);
            }
        }

        protected override ICameraDetector CreateDetector(object iomDetector)
        {
            // Objects that are not ICameraDetector2 are logged and mapped to null.
            if (!(iomDetector is ICameraDetector2 iomCameraDetector))
            {
                Log.Developer2.Information(nameof(CreateDetector), $"Ignored camera: {iomDetector}");
                return null;
            }

            // A detector already registered under this name is returned as is, so repeated calls
            // for the same camera share one instance.
            var detector = GetDetector(iomCameraDetector.Name);
            if (detector != null)
                return detector;
            detector = CreateConcreteCameraDetector(iomCameraDetector);
            // Only non-null results are registered, so a camera that produced null is evaluated
            // again on every later call instead of being remembered.
            if (detector != null)
            {
                Log.Developer2.Information(nameof(CreateDetector), $"Using {detector.GetType()} for {detector.Name}");
                AddDetector(iomCameraDetector.Name, detector);
            }
            return detector;
        }
    }
}
