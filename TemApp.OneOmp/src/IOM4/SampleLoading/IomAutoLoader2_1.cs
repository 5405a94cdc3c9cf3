/*
 * Maps an IAutoloader2_1 COM autoloader onto the abstract members of IomAutoLoaderBase. Reads go
 * live to the sample manager and vacuum objects, and slot indices are converted in both directions
 * between OMP and IOM form. Load availability and slot descriptions are per-slot parameterized COM
 * properties, read through their get_ accessors. The constructor queries both event interfaces and
 * subscribes four handlers, with their removal placed on the shared dispose stack. Each handler
 * converts its COM argument and forwards it to a base Raise method, while every operation is a
 * start call followed by a blocking wait.
 */
using IomAutoLoaderRCW;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.Dispose;
using Core.Shared.Utilities.Interfaces.Dispatcher;
using TemApp.OneOmp.Base;
using TemApp.OneOmp.Interfaces;
using TemApp.OneOmp.IOM4.Extensions;
using AutoLoaderInterface = Rendario.Applications.Common.Omp.Interface.IAutoloader;
namespace TemApp.OneOmp.IOM4.SampleLoading
{
    public class IomAutoLoader2_1 : IomAutoLoaderBase<IAutoloader2_1>
    {
        /// <summary>
        /// Handed to every WaitFor call, so Initialize, LoadCartridge and UnloadCartridge return
        /// only after the COM wait itself returns.
        /// </summary>
        private const int NoTimeout = -1;

        protected override int NumberOfCassetteSlots
        {
            get => IOMAutoLoader.SampleManager.NumberOfCassetteSlots;
        }

        protected override bool IsCassetteInDocker
        {
            get => IOMAutoLoader.SampleManager.IsCasseteInDocker;
        }

        protected override int StageCartridgeOriginSlot
        {
            // The origin slot is reported by COM in its own slot form and converted to an OMP
            // index here.
            get => AutoLoaderUtils.ToOmpSlotIndex(IOMAutoLoader.SampleManager.StageCartridgeOriginSlot);
        }

        protected override Rendario.Applications.Common.Omp.Interface.AutoloaderState State
        {
            get => IOMAutoLoader.SampleManager.AutoloaderState.ToOmpAutoLoaderState();
        }

        protected override bool VacuumTurboAutoOff
        {
            get => IOMAutoLoader.AutoloaderVacuum.VacuumTurboAutoOff;
            set => IOMAutoLoader.AutoloaderVacuum.VacuumTurboAutoOff = value;
        }

        /// <summary>
        /// This autoloader offers no vibration reading, so NaN stands in for the level. A
        /// comparison such as level &gt; x is false for NaN, so callers need double.IsNaN.
        /// </summary>
        protected override double VibrationLevel => double.NaN;

        protected override bool IsInitializeAvailable => IOMAutoLoader.SampleManager.IsInitializeAvailable;

        public IomAutoLoader2_1(IDisposeStack disposeStack, IPlatformAccess platformAccess,
            Rendario.Applications.Common.Omp.Interface.IInstrument instrument, IAutoloader2_1 iomAutoLoader)
            : base(disposeStack, platformAccess, instrument, iomAutoLoader)
        {
            // Get access to the COM events and subscribe to events.
            var sampleManagerEvents =
                iomAutoLoader.SampleManager.As<ISampleManagerEvents_Event>().ThrowWhenNull("IOMISampleManagerEvents");
            // A null result from either As query makes ThrowWhenNull fail the constructor before
            // any event is subscribed.
            var vacuumEvents =
                iomAutoLoader.AutoloaderVacuum.As<IAutoloaderVacuumEvents_Event>()
                    .ThrowWhenNull("IOMIAutoLoaderVacuumEvents");

            SubscribeToEvents(sampleManagerEvents, vacuumEvents);
        }

        private void SubscribeToEvents(ISampleManagerEvents_Event sampleManagerEvents,
            IAutoloaderVacuumEvents_Event vacuumEvents)
        {
            // The add and the matching remove for each event are paired through Associate, and the
            // pair is pushed on DisposeStack. Disposing that stack is what removes these handlers
            // from the COM objects.
            DisposeStack.Push(sampleManagerEvents.Associate(
                x => x.OnStateChanged += OnStateChanged,
                x => x.OnStateChanged -= OnStateChanged
            ));

            DisposeStack.Push(sampleManagerEvents.Associate(
                x => x.OnProgressChanged += OnProgressChanged,
                x => x.OnProgressChanged -= OnProgressChanged
            ));

            DisposeStack.Push(sampleManagerEvents.Associate(
                x => x.OnCassetteInDockerChanged += OnCassetteInDockerChanged,
                x => x.OnCassetteInDockerChanged -= OnCassetteInDockerChanged
            ));

            DisposeStack.Push(vacuumEvents.Associate(
                x => x.OnVacuumTurboChanged += OnVacuumTurboChanged,
                x => x.OnVacuumTurboChanged -= OnVacuumTurboChanged
            ));
        }

        protected override void Initialize()
        {
            IOMAutoLoader.SampleManager.StartInitialize();
            IOMAutoLoader.SampleManager.WaitForInitialize(NoTimeout);
        }

        protected override bool IsLoadingAvailable(int index)
        {
            // The converted slot info is passed to the parameterized COM property through its get_
            // accessor, so availability is decided per slot.
            return IOMAutoLoader.SampleManager.get_IsLoadCartridgeAvailable(index.ToIomAutoLoaderSlotInfo());
        }

        protected override void LoadCartridge(int index)
        {
            // The slot is converted to IOM slot info before the start call, and the wait that
            // follows blocks until that load returns.
            IOMAutoLoader.SampleManager.StartLoadCartridge(index.ToIomAutoLoaderSlotInfo());
            IOMAutoLoader.SampleManager.WaitForLoadCartridge(NoTimeout);
        }

        protected override void UnloadCartridge()
        {
            IOMAutoLoader.SampleManager.StartUnloadCartridge();
            IOMAutoLoader.SampleManager.WaitForUnloadCartridge(NoTimeout);
        }

        protected override Rendario.Applications.Common.Omp.Interface.AutoloaderCassetteSlotState GetSlotState(int index)
        {
            return IOMAutoLoader.SampleManager.GetSlotState(index.ToIomAutoLoaderSlotInfo()).ToOmpAutoLoaderCassetteSlotState();
        }

        protected override string GetSlotDescription(int index)
        {
            // The description is read through the parameterized property's get_ accessor, with the
            // same slot conversion used for loading and slot state.
            return IOMAutoLoader.SampleManager.get_CassetteSlotDescription(index.ToIomAutoLoaderSlotInfo());
        }

        #region PLATFORM DEPENDENT EVENT HANDLING
        private void OnStateChanged(enAutoloaderState state)
        {
            RaiseStateChanged(state.ToOmpAutoLoaderState());
        }

        private void OnProgressChanged(enStatusDetails statusDetail)
        {
            // For each progress event, the text for the status detail is requested from the sample
            // manager, and both are combined into one OMP status detail.
            RaiseProgressUpdate(statusDetail.ToAutoLoaderStatusDetail(IOMAutoLoader.SampleManager.GetProgressString(statusDetail)));
        }

        private void OnCassetteInDockerChanged(bool isPresent)
        {
            RaiseCassetteInDockerChanged(isPresent);
        }

        private void OnVacuumTurboChanged(bool isTurboAutoOff)
        {
            RaiseVacuumTurboChanged(isTurboAutoOff);
        }
        #endregion
    }
}
