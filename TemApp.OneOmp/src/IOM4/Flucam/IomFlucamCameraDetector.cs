/*
 * Adapts the server's Flucam camera object to the Flucam detector interface. Construction and
 * context creation come from the generic IomCameraDetector base, and this class adds only the gain
 * range and the interface entry points.
 */
using System;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using IomAcquisitionCameraRCW;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using TemApp.OneOmp.Extensions;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.Interfaces.CameraCapabilities;
using TemApp.OneOmp.IOM4.Camera;

namespace TemApp.OneOmp.IOM4.Flucam
{
    /// <summary>
    /// The Flucam (the camera looking at the fluorescent screen) of the IOM server.
    /// </summary>
    public class IomFlucamCameraDetector : IomCameraDetector<IFlucam>, IIomFlucamCameraDetector
    {
        public IomFlucamCameraDetector(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IFlucam iomCameraDetector)
            : base(disposeStack, platformAccess, instrument, iomCameraDetector)
        {
        }

        /// <summary>
        /// Read from the server object on each get and converted with ToRangeData; subclasses can
        /// override it.
        /// </summary>
        protected virtual RangeData<double> GainRange => IOMCameraDetector.GainRange.ToRangeData(false);

        RangeData<double> IIomFlucamCameraDetector.GainRange => GainRange;

        /// <summary>
        /// The context is built by the base CreateIomCameraContext from the acquisition mode and
        /// handed back as a disposable Flucam context.
        /// </summary>
        IDisposable<IFlucamCameraContext> IIomFlucamCameraDetector.CreateFlucamCameraContext(ICapCameraAcquisitionMode acquisitionMode) => CreateIomCameraContext(acquisitionMode);
    }
}
