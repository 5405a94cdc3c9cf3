/*
 * Adapts the original IAutoloader_1 device interface to IomAutoLoaderBase, turning the OMP's
 * zero-based cartridge indices into the device's one-based slot numbers and device enums into OMP
 * types. Device events are subscribed in the constructor and forwarded through the base class's
 * Raise methods. An optional IAutoloader2 view of the same object is kept only to read slot
 * descriptions.
 */
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using IomAutoLoaderRCW;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using TemApp.OneOmp.Interfaces.SampleLoading;

namespace TemApp.OneOmp.IOM4.SampleLoading
{
    public class IomAutoLoader : IomAutoLoaderBase<IAutoloader_1>
    {
        public IomAutoLoader(IDisposeStack disposeStack, IPlatformAccess platformAccess, IInstrument instrument, IAutoloader_1 iomAutoLoader) : base(disposeStack, platformAccess, instrument, iomAutoLoader)
        {
            // IAutoloader2 is optional here: the cast is not checked, and a null result only
            // disables slot descriptions.
            IOMAutoLoader2 = iomAutoLoader.As<IAutoloader2>();

            // The event interface is required, unlike IAutoloader2.
            var events = iomAutoLoader.As<IAutoloaderEvents_Event>().ThrowWhenNull("IOMIAutoLoaderEvents");

            SubscribeToEvents(events);
        }

        private IAutoloader2 IOMAutoLoader2 { get; }

        protected override int NumberOfCassetteSlots
        {
            get { return IOMAutoLoader.NumberOfCassetteSlots; }
        }

        protected override bool IsCassetteInDocker
        {
            get { return IOMAutoLoader.IsCasseteInDocker; }
        }

        protected override int StageCartridgeOriginSlot
        {
            get
            {
                var origin = IOMAutoLoader.StageCartridgeOriginSlot;
                // The device reports one-based slots with zero or less meaning no origin; this
                // maps that case to -1 and shifts the rest, so device slot 3 becomes index 2.
                return origin <= 0 ? -1 : origin - 1;
            }
        }

        protected override AutoloaderState State
        {
            get { return IOMAutoLoader.AutoloaderState.ToOmpAutoLoaderState(); }
        }

        protected override bool VacuumTurboAutoOff
        {
            get { return IOMAutoLoader.VacuumTurboAutoOff; }
            set { IOMAutoLoader.VacuumTurboAutoOff = value; }
        }

        protected override double VibrationLevel
        {
            // No vibration reading is taken here; NaN is returned for every call.
            get { return double.NaN; }
        }

        protected override bool IsInitializeAvailable => true;

        protected override void Initialize()
        {
            IOMAutoLoader.Initialize();
        }

        /// <summary>
        /// Loading is reported available for every index, with no check against the slot state.
        /// </summary>
        protected override bool IsLoadingAvailable(int index)
        {
            return true;
        }

        protected override void LoadCartridge(int index)
        {
            // Shift to the device's one-based slot numbers.
            IOMAutoLoader.LoadCartridge(index + 1);
        }

        protected override void UnloadCartridge()
        {
            IOMAutoLoader.UnloadCartridge();
        }

        /// <summary>
        /// Returns an empty string when the object lacks IAutoloader2 or when any exception is
        /// thrown, including an index rejected by ToIomAutoLoaderSlotInfo.
        /// </summary>
        protected override string GetSlotDescription(int index)
        {
            if (IOMAutoLoader2 == null)
            {
                return string.Empty;
            }

            try
            {
                return ((ISampleManager)IOMAutoLoader2.SampleManager).CassetteSlotDescription[AutoLoaderUtils.ToIomAutoLoaderSlotInfo(index)];
            }
            catch
            {
                return string.Empty;
            }
        }

        protected override AutoloaderCassetteSlotState GetSlotState(int index)
        {
            // Same one-based shift as LoadCartridge before converting the device slot state.
            return IOMAutoLoader.GetSlotState(index + 1).ToOmpAutoLoaderCassetteSlotState();
        }

        private void SubscribeToEvents(IAutoloaderEvents_Event iomEvents)
        {
            // The four handlers are attached together and detached together through the pair
            // pushed on the dispose stack.
            DisposeStack.Push(iomEvents.Associate(e =>
                                                  {
                                                      e.StateChanged += OnStateChanged;
                                                      e.ProgressChanged += OnProgressChanged;
                                                      e.CassetteInDockerChanged += OnCassetteInDockerChanged;
                                                      e.VacuumTurboChanged += OnVacuumTurboChanged;
                                                  },
                                                  e =>
                                                  {
                                                      e.StateChanged -= OnStateChanged;
                                                      e.ProgressChanged -= OnProgressChanged;
                                                      e.CassetteInDockerChanged -= OnCassetteInDockerChanged;
                                                      e.VacuumTurboChanged -= OnVacuumTurboChanged;
                                                  }));
        }

        private void OnStateChanged(enAutoloaderState state)
        {
            RaiseStateChanged(state.ToOmpAutoLoaderState());
        }

        private void OnProgressChanged(enStatusDetails statusDetail)
        {
            // The progress text is fetched from the device for the same code before the code is
            // converted into a status detail.
            RaiseProgressUpdate(statusDetail.ToAutoLoaderStatusDetail(IOMAutoLoader.GetProgressString(statusDetail)));
        }

        private void OnCassetteInDockerChanged(bool isPresent)
        {
            RaiseCassetteInDockerChanged(isPresent);
        }

        private void OnVacuumTurboChanged(bool isTurboAutoOff)
        {
            RaiseVacuumTurboChanged(isTurboAutoOff);
        }
    }
}
