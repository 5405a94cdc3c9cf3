/*
 * Puts the server's autoloader behind IAutoloader. Each command first checks the preconditions it
 * can see, then issues the server call, then blocks until the server's state leaves Cycling or the
 * timeout runs out. The server's StateChanged events signal an AutoResetEvent that the wait loop
 * sleeps on, and they are also forwarded to this object's own events. The event subscriptions and
 * the wait handle go onto the dispose stack, so disposal removes both. The UnAvailable classes
 * serve instruments without these units: queries with a harmless answer return zero, false or
 * empty, and the others throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Core.Shared.Utilities.Dispose;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.Interfaces.Dispose;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using TemApp.OneOmp.Interfaces.SampleLoading;

namespace TemApp.OneOmp.Generic.SampleLoading
{
    /// <summary>
    /// The autoloader, over the server's autoloader of the installed version: the cassette inventory, and loading a
    /// cartridge onto the stage and back. Initialize, load and unload wait until the autoloader leaves the cycling
    /// state, within the given timeouts.
    /// </summary>
    public class AutoLoader : DisposableObjectBase, IAutoloader
    {
        private static readonly LogMessage Log = new LogMessage(Constants.LogOriginator, typeof(AutoLoader));

        /// <summary>
        /// Each Set releases one WaitOne. A state change that arrives while nobody waits leaves the
        /// event signalled, so the next wait returns at once and the loop simply re-reads State.
        /// </summary>
        private readonly AutoResetEvent stateChanged = new AutoResetEvent(false);

        protected IInstrument Instrument { get; }
        protected IIomAutoLoader IomAutoLoader { get; }
        protected TimeSpan InitializeTimeout { get; }
        protected TimeSpan LoadUnloadTimeout { get; }

        public event Action<AutoloaderState> StateChanged;
        public event Action<AutoLoaderStatusDetail> ProgressUpdate;

        public AutoLoader(IDisposeStack disposeStack, IInstrument instrument, IIomAutoLoader iomAutoLoader, TimeSpan initializeTimeout, TimeSpan loadUnloadTimeout)
            : base(disposeStack)
        {
            Instrument = instrument.ThrowWhenNull(nameof(instrument));
            IomAutoLoader = iomAutoLoader.ThrowWhenNull(nameof(iomAutoLoader));
            InitializeTimeout = initializeTimeout;
            LoadUnloadTimeout = loadUnloadTimeout;
            // Both handlers are attached now. The association pushed onto the dispose stack
            // detaches them when the object is disposed.
            DisposeStack.Push(iomAutoLoader.Events.Associate(
                e => { e.StateChanged += OnStateChanged; e.ProgressUpdate += OnProgressUpdate; },
                e => { e.StateChanged -= OnStateChanged; e.ProgressUpdate -= OnProgressUpdate; }));
            DisposeStack.Push(stateChanged);
        }

        public bool IsAvailable => true;
        public AutoloaderState State => IomAutoLoader.State;
        public int NumberOfCassetteSlots => IomAutoLoader.NumberOfCassetteSlots;
        public bool IsCassetteInDocker => IomAutoLoader.IsCassetteInDocker;
        public int StageCartridgeOriginSlot => IomAutoLoader.StageCartridgeOriginSlot;

        /// <summary>
        /// Slots are numbered from 0 to NumberOfCassetteSlots - 1, and each slot is queried from
        /// the server separately. With zero slots the dictionary is empty.
        /// </summary>
        public IDictionary<int, AutoloaderCassetteSlotState> GetCassetteInventory()
            => Enumerable.Range(0, NumberOfCassetteSlots).ToDictionary(i => i, i => IomAutoLoader.GetSlotState(i));

        public AutoloaderCassetteSlotState GetSlotState(int index) => IomAutoLoader.GetSlotState(index);

        public string GetSlotDescription(int index) => IomAutoLoader.GetSlotDescription(index);

        public void Initialize()
        {
            if (!IomAutoLoader.IsInitializeAvailable)
                throw new AutoloaderException("Initialize is not available in the current state.");
            IomAutoLoader.Initialize();
            WaitWhileCycling(InitializeTimeout, nameof(Initialize));
        }

        public void LoadCartridge(int index)
        {
            // With 12 slots, indices 0 to 11 pass. Index 12 or -1 throws with the message "slots 0
            // to 11".
            if (index < 0 || index >= NumberOfCassetteSlots)
                throw new AutoloaderException($"Cartridge {index} does not exist; the cassette has slots 0 to {NumberOfCassetteSlots - 1}.");
            // The range check comes first, so GetSlotState is never called with an index outside
            // the cassette.
            if (GetSlotState(index) != AutoloaderCassetteSlotState.Present)
                throw new AutoloaderException($"Cartridge {index} can not be loaded: the slot is {GetSlotState(index)}.");
            if (!IomAutoLoader.IsLoadingAvailable(index))
                throw new AutoloaderException($"Cartridge {index} can not be loaded in the current state ({State}, slot {GetSlotState(index)}).");
            IomAutoLoader.LoadCartridge(index);
            WaitWhileCycling(LoadUnloadTimeout, nameof(LoadCartridge));
        }

        public void UnloadCartridge()
        {
            IomAutoLoader.UnloadCartridge();
            WaitWhileCycling(LoadUnloadTimeout, nameof(UnloadCartridge));
        }

        /// <summary>The calls to the server return when the operation is started; the autoloader cycles until it is done.</summary>
        private void WaitWhileCycling(TimeSpan timeout, string operation)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The event only says that something changed, so the loop re-reads State after every
            // wake-up and keeps waiting while it is still Cycling.
            while (State == AutoloaderState.Cycling)
            {
                // The remaining time shrinks across wake-ups. With a 60 s timeout and 45 s
                // elapsed, the next wait lasts at most 15 s, and at 60 s the loop throws.
                var left = timeout - watch.Elapsed;
                if (left <= TimeSpan.Zero)
                    throw new AutoloaderException($"{operation} did not finish within {timeout}.");
                stateChanged.WaitOne(left);
            }
            // Only the Error state is turned into an exception. Any other state left after cycling
            // counts as success and is logged.
            if (State == AutoloaderState.Error)
                throw new AutoloaderException($"{operation} ended in the error state.");
            Log.Developer2.Information($"{operation} done, state {State}.");
        }

        private void OnStateChanged(AutoloaderState state)
        {
            // The wait handle is set before subscribers are called, so a waiting command wakes
            // even if a subscriber throws.
            stateChanged.Set();
            StateChanged?.Invoke(state);
        }

        private void OnProgressUpdate(AutoLoaderStatusDetail statusDetail) => ProgressUpdate?.Invoke(statusDetail);
    }

    /// <summary>
    /// The autoloader of an instrument that has none.
    /// </summary>
    public sealed class UnAvailableAutoLoader : IAutoloader
    {
        private const string NotAvailable = "The autoloader is not available.";

        /// <summary>
        /// The empty accessors ignore subscriptions, and neither event is ever raised.
        /// </summary>
        public event Action<AutoloaderState> StateChanged { add { } remove { } }
        public event Action<AutoLoaderStatusDetail> ProgressUpdate { add { } remove { } }

        public bool IsAvailable => false;
        public AutoloaderState State => throw new AutoloaderException(NotAvailable);
        /// <summary>
        /// Zero slots keeps NumberOfCassetteSlots consistent with the empty inventory below.
        /// </summary>
        public int NumberOfCassetteSlots => 0;
        public bool IsCassetteInDocker => false;
        public int StageCartridgeOriginSlot => throw new AutoloaderException(NotAvailable);
        public IDictionary<int, AutoloaderCassetteSlotState> GetCassetteInventory() => new Dictionary<int, AutoloaderCassetteSlotState>();
        public AutoloaderCassetteSlotState GetSlotState(int index) => throw new AutoloaderException(NotAvailable);
        public string GetSlotDescription(int index) => throw new AutoloaderException(NotAvailable);
        public void Initialize() => throw new AutoloaderException(NotAvailable);
        public void LoadCartridge(int index) => throw new AutoloaderException(NotAvailable);
        public void UnloadCartridge() => throw new AutoloaderException(NotAvailable);
    }

    /// <summary>
    /// The temperature control of an instrument without autoloader.
    /// </summary>
    public sealed class UnAvailableTemperatureControl : ITemperatureControl
    {
        private const string NotAvailable = "Temperature control is not available.";

        public bool IsAvailable => false;
        public IFillDewars FillDewars => throw new TemperatureControlException(NotAvailable);
        public double GetRefrigerantLevel(RefrigerantLevels levelIndicator) => throw new TemperatureControlException(NotAvailable);
        /// <summary>
        /// These two answer false instead of throwing, so callers can probe for dewars and
        /// temperature without a try block.
        /// </summary>
        public bool IsDewarPresent(DewarId dewarId) => false;
        public bool IsSystemAtNitrogenTemperature() => false;
    }

    /// <summary>
    /// The autoloader buffer cycle of an instrument without temperature control.
    /// </summary>
    public sealed class UnAvailableAutoLoaderBufferCycle : IAutoLoaderBufferCycle
    {
        public BufferCycleState BufferCycleState => throw new VacuumException("The autoloader buffer cycle is not available.");
        public void StartBufferCycle() => throw new VacuumException("The autoloader buffer cycle is not available.");
    }
}
