/*
 * Camera detector that always reports camera-capabilities support and builds its acquisition
 * modes, contexts, tasks and exposure settings through the acquisition factory taken from the
 * device. The non-generic class fixes the device type to ICameraDetector2. The available modes and
 * the readout areas are supplied through CacheProperty. The readout areas come from a temporary
 * single-acquisition mode that is disposed once they have been read. Acquisition modes are created
 * on the COM dispatcher and then wrapped in CapCameraAcquisitionMode.
 */
using System.Linq;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Iom4AcquisitionRCW;
using Core.Shared.Utilities.Dispatchers;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using TemApp.OneOmp.Extensions;
using Rendario.Applications.Common.Omp.Interface.Interface;
using IomAcquisitionCameraRCW;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.IOM4.Camera;

namespace TemApp.OneOmp.IOM4.CameraCapabilities
{
    public class IomCapCameraDetector : IomCapCameraDetector<ICameraDetector2>
    {
        public IomCapCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess,
            IInstrument instrument, ICameraDetector2 iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
        }
    }

    public class IomCapCameraDetector<TIOMCameraDetector> : IomCameraDetector<TIOMCameraDetector>
        where TIOMCameraDetector : class, ICameraDetector2
    {
        protected IAcquisitionFactory IOMAcquisitionFactory { get; }

        protected override bool SupportsCapabilities => true;

        protected override CapAcquisitionMode[] CapAcquisitionModes => CacheProperty(() =>
            IOMAcquisitionFactory.GetCapAcquisitionModes().ToArray());

        /// <summary>
        /// Opens a single-acquisition mode only to read its fixed readout areas; the using block
        /// disposes the mode after the array is taken.
        /// </summary>
        protected override CameraReadoutArea[] SupportedReadoutAreas => CacheProperty(
            () =>
                {
                    using (var capCameraAcquisitionMode = CreateCameraAcquisitionMode(CapAcquisitionMode.SingleAcquisition))
                    {
                        return capCameraAcquisitionMode.Object.CameraParameters.SupportedFixedReadoutAreas;
                    }
                } );

        public IomCapCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess,
            IInstrument instrument,
            TIOMCameraDetector iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
            // The device must also expose IAcquisitionFactory. The cast result is checked with
            // ThrowWhenNull before being stored, because every create method below depends on it.
            IOMAcquisitionFactory = iomCameraDetector.As<IAcquisitionFactory>().ThrowWhenNull("IOMIAcquisitionFactory");
        }

        protected override IDisposable<ICapCameraAcquisitionMode> CreateCameraAcquisitionMode(
            CapAcquisitionMode acquisitionMode)
        {
            // The factory call runs through the COM dispatcher at normal priority, and the
            // returned object is then wrapped outside that call.
            var iomAcquisitionMode = PlatformAccess.COMDispatcher.Invoke<object>(() =>
            {
                var iomAcquisitionMode1 = this.IOMAcquisitionFactory;
                // The interface id is kept in a local because CreateAcquisitionMode takes it by
                // ref, which needs a variable.
                var iomInterfaceId = acquisitionMode.ToIomInterfaceId();
                return iomAcquisitionMode1.CreateAcquisitionMode(ref iomInterfaceId);
            }, DispatcherPriority.Normal);
            return new CapCameraAcquisitionMode(PlatformAccess, Name, acquisitionMode, iomAcquisitionMode, true)
                .ToDisposable();
        }

        protected override IDisposable<ICameraContext> CreateCameraContext(ICapCameraAcquisitionMode acquisitionMode)
        {
            return new CapCameraContext(PlatformAccess, this, acquisitionMode).ToDisposable();
        }

        protected override IDisposable<ICameraTask> CreateCameraTask(ICapCameraAcquisitionMode acquisitionMode)
        {
            return new CapCameraTask(PlatformAccess, acquisitionMode).ToDisposable();
        }

        protected override IDisposable<ICameraExposureSettings> CreateCameraExposureSettings(
            ICapCameraAcquisitionMode acquisitionMode)
        {
            // Always asks the mode for time-based exposure settings, whatever acquisition mode was
            // passed in.
            var exposureSettings = acquisitionMode.ExposureSettingsFactory.CreateExposureSettingsTimeBased();
            return exposureSettings.ToDisposable();
        }
    }
}
