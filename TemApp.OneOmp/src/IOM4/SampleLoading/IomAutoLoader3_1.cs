/*
 * Maps an IAutoloader3_1 COM autoloader onto IomAutoLoaderBase. The constructor first casts the
 * sample manager, vacuum and measurements objects to the interfaces this class needs and keeps
 * them in private properties, and every later read or command goes through those cached
 * references. The event interfaces are then queried from the cached sample manager and vacuum, and
 * four handlers are subscribed, with their removal on the shared dispose stack. Properties read
 * live from COM and convert into OMP states and slot indices. Each operation starts on the sample
 * manager and blocks on its matching wait, while the handlers convert event arguments and forward
 * them to the base Raise methods.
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
    public class IomAutoLoader3_1 : IomAutoLoaderBase<IAutoloader3_1>
    {
        /// <summary>
        /// Given to every WaitFor call, so each Start/WaitFor pair blocks the caller until the COM
        /// wait returns.
        /// </summary>
        private const int NoTimeout = -1;

        /// <summary>
        /// Cast once from SampleManager in the constructor. It serves the per-slot availability and
        /// description accessors, the operations and the progress text lookup.
        /// </summary>
        private ISampleManager2 IOMSampleManager { get; }

        private IAutoloaderVacuum IOMAutoLoaderVacuum { get; }

        /// <summary>
        /// Kept only to read VibrationLevel, which makes the constructor fail on an autoloader
        /// whose measurements object lacks this interface.
        /// </summary>
        private IAutoloaderMeasurements IOMIAutoLoaderMeasurements { get; }

        protected override int NumberOfCassetteSlots
        {
            get => IOMSampleManager.NumberOfCassetteSlots;
        }

        protected override bool IsCassetteInDocker
        {
            get => IOMSampleManager.IsCasseteInDocker;
        }

        protected override int StageCartridgeOriginSlot
        {
            // The COM origin slot is converted into an OMP slot index, the reverse of
            // ToIomAutoLoaderSlotInfo used for incoming indices.
            get => AutoLoaderUtils.ToOmpSlotIndex(IOMSampleManager.StageCartridgeOriginSlot);
        }

        protected override Rendario.Applications.Common.Omp.Interface.AutoloaderState State
        {
            get => IOMSampleManager.AutoloaderState.ToOmpAutoLoaderState();
        }

        protected override bool VacuumTurboAutoOff
        {
            get => IOMAutoLoaderVacuum.VacuumTurboAutoOff;
            set => IOMAutoLoaderVacuum.VacuumTurboAutoOff = value;
        }

        /// <summary>
        /// Read from the measurements interface on every access, with no caching.
        /// </summary>
        protected override double VibrationLevel => IOMIAutoLoaderMeasurements.VibrationLevel;

        protected override bool IsInitializeAvailable => IOMSampleManager.IsInitializeAvailable;

        public IomAutoLoader3_1(IDisposeStack disposeStack, IPlatformAccess platformAccess,
            Rendario.Applications.Common.Omp.Interface.IInstrument instrument, IAutoloader3_1 iomAutoLoader)
            : base(disposeStack, platformAccess, instrument, iomAutoLoader)
        {
            // These casts must come before the event queries below, because the event interfaces
            // are taken from the cached sample manager and vacuum objects rather than from
            // iomAutoLoader.
            IOMSampleManager =
                iomAutoLoader.SampleManager.As<ISampleManager2>().ThrowWhenNull("IOMISampleManager2");
            IOMAutoLoaderVacuum =
                iomAutoLoader.AutoloaderVacuum.As<IAutoloaderVacuum>().ThrowWhenNull("IOMIAutoLoaderVacuum");
            IOMIAutoLoaderMeasurements =
                iomAutoLoader.AutoloaderMeasurements.As<IAutoloaderMeasurements>()
                    .ThrowWhenNull("IOMIAutoLoaderMeasurements");

            // Get access to the COM events and subscribe to events.
            var sampleManagerEvents =
                IOMSampleManager.As<ISampleManagerEvents_Event>().ThrowWhenNull("IOMISampleManagerEvents");
            // A null from either event query stops the constructor through ThrowWhenNull, before
            // SubscribeToEvents attaches anything.
            var vacuumEvents =
                IOMAutoLoaderVacuum.As<IAutoloaderVacuumEvents_Event>()
                    .ThrowWhenNull("IOMIAutoLoaderVacuumEvents");

            SubscribeToEvents(sampleManagerEvents, vacuumEvents);
        }

        private void SubscribeToEvents(ISampleManagerEvents_Event sampleManagerEvents,
            IAutoloaderVacuumEvents_Event vacuumEvents)
        {
            // Each Associate call pairs the add and remove for one event, and the result is pushed
            // on DisposeStack so that disposing the stack detaches the handler.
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
            IOMSampleManager.StartInitialize();
            IOMSampleManager.WaitForInitialize(NoTimeout);
        }

        protected override bool IsLoadingAvailable(int index)
        {
            // The slot is converted and passed to the parameterized COM property, so availability
            // is answered for that slot alone.
            return IOMSampleManager.get_IsLoadCartridgeAvailable(index.ToIomAutoLoaderSlotInfo());
        }

        protected override void LoadCartridge(int index)
        {
            IOMSampleManager.StartLoadCartridge(index.ToIomAutoLoaderSlotInfo());
            // The wait follows the start for the same load, and it blocks until the COM wait
            // returns.
            IOMSampleManager.WaitForLoadCartridge(NoTimeout);
        }

        protected override void UnloadCartridge()
        {
            IOMSampleManager.StartUnloadCartridge();
            IOMSampleManager.WaitForUnloadCartridge(NoTimeout);
        }

        protected override Rendario.Applications.Common.Omp.Interface.AutoloaderCassetteSlotState GetSlotState(int index)
        {
            return IOMSampleManager.GetSlotState(index.ToIomAutoLoaderSlotInfo()).ToOmpAutoLoaderCassetteSlotState();
        }

        protected override string GetSlotDescription(int index)
        {
            return IOMSampleManager.get_CassetteSlotDescription(index.ToIomAutoLoaderSlotInfo());
        }

        #region PLATFORM DEPENDENT EVENT HANDLING
        private void OnStateChanged(enAutoloaderState state)
        {
            RaiseStateChanged(state.ToOmpAutoLoaderState());
        }

        private void OnProgressChanged(enStatusDetails statusDetail)
        {
            // The progress text comes from the cached sample manager for the same status detail,
            // so each event costs one extra COM call before RaiseProgressUpdate.
            RaiseProgressUpdate(statusDetail.ToAutoLoaderStatusDetail(IOMSampleManager.GetProgressString(statusDetail)));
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
