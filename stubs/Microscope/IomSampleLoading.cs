// Stands in for the microscope server's sample loading and vacuum interop (IomAutoLoaderRCW, IomVacuumRCW): a
// simulated autoloader with a cassette of slots that loads and unloads cartridges onto the stage, its temperature
// control and dewars, and the column vacuum with gauges and buffer cycle, all holding their state in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IomAutoLoaderRCW
{
    public enum enAutoloaderState
    {
        eStateUnknown, eStateNotInitialized, eStateLockedout, eStateWaitingForQueueSync, eStateReadyForOperation, eStateCycleComplete,
        eStateReadyForUnload, eStateError, eStateCycling, eStateCyclingExchange, eStateCyclingExchangeInProgress,
        eStateCyclingExchangeNeedsFilter, eStateCyclingExchangeNeedsHeater, eStateCyclingNewLoad, eStateCyclingNewLoadOnStage,
        eStateCyclingNewLoadOnStageNeedsHeater
    }

    public enum enCassetteSlotState { eSlotUnknown, eSlotAbsent, eSlotPresent, eSlotInactive }

    /// <summary>One-based slot numbers.</summary>
    public enum enAutoloaderSlotInfo { enSlotNone = 0 }

    public enum enStatusDetails
    {
        stsDetails_Done, stsDetails_Before_Init, stsDetails_Before_Docking, stsDetails_Before_UnDocking, stsDetails_Before_MappingSlot,
        stsDetails_Before_NeedleTrayToLoader, stsDetails_Before_NeedleUnloadRet, stsDetails_Before_HolderToNeedleTray,
        stsDetails_Before_HolderLoadingRet, stsDetails_Before_HolderMoveToPostion, stsDetails_Before_NeedleLoadingRet,
        stsDetails_Before_TEMStageSetLoadingPosition, stsDetails_Before_TEMStageCartridgeMove, stsDetails_Before_NeedleToCartridgeHolder,
        stsDetails_Before_HolderLoadingPos, stsDetails_Before_HolderMoveToInitPos, stsDetails_Before_NeedleToTray,
        stsDetails_Before_NeedleTrayToHolder, stsDetails_Before_NeedleToHolder, stsDetails_Before_HolderMoveOutStage,
        stsDetails_Before_TEMStageCartridgeMoveToOrigin, stsDetails_Before_LoadingTempPosition, stsDetails_Before_HolderToNeedle,
        stsDetails_Before_NeedleTrayToOrigin, stsDetails_Before_NeedleToNeedleTray, stsDetails_Before_NeedleToCartridgeHolderRet,
        stsDetails_Before_TempHolderToCartridgeHolder, stsDetails_Before_HolderMoveToInitPos_Retry, stsDetails_Before_NeedleTrayToOriginRet,
        stsDetails_Before_ReleaseAccessOctagon
    }

    public delegate void StateChangedHandler(enAutoloaderState state);
    public delegate void ProgressChangedHandler(enStatusDetails statusDetail);
    public delegate void BoolChangedHandler(bool value);

    public interface IAutoloaderEvents_Event
    {
        event StateChangedHandler StateChanged;
        event ProgressChangedHandler ProgressChanged;
        event BoolChangedHandler CassetteInDockerChanged;
        event BoolChangedHandler VacuumTurboChanged;
    }

    public interface ISampleManagerEvents_Event
    {
        event StateChangedHandler OnStateChanged;
        event ProgressChangedHandler OnProgressChanged;
        event BoolChangedHandler OnCassetteInDockerChanged;
    }

    public interface IAutoloaderVacuumEvents_Event
    {
        event BoolChangedHandler OnVacuumTurboChanged;
    }

    public interface ISampleManager
    {
        int NumberOfCassetteSlots { get; }
        bool IsCasseteInDocker { get; }
        enAutoloaderSlotInfo StageCartridgeOriginSlot { get; }
        enAutoloaderState AutoloaderState { get; }
        bool IsInitializeAvailable { get; }
        bool IsLoadCartridgeAvailable { get; }
        IDictionary<enAutoloaderSlotInfo, string> CassetteSlotDescription { get; }
        void StartInitialize();
        void WaitForInitialize(int timeout);
        void StartLoadCartridge(enAutoloaderSlotInfo slot);
        void WaitForLoadCartridge(int timeout);
        void StartUnloadCartridge();
        void WaitForUnloadCartridge(int timeout);
        enCassetteSlotState GetSlotState(enAutoloaderSlotInfo slot);
        string GetProgressString(enStatusDetails statusDetail);
    }

    public interface ISampleManager2 : ISampleManager
    {
        bool get_IsLoadCartridgeAvailable(enAutoloaderSlotInfo slot);
        string get_CassetteSlotDescription(enAutoloaderSlotInfo slot);
    }

    public interface IAutoloaderVacuum
    {
        bool VacuumTurboAutoOff { get; set; }
    }

    public interface IAutoloaderMeasurements
    {
        double VibrationLevel { get; }
    }

    /// <summary>The first autoloader interface: slots are one-based integers.</summary>
    public interface IAutoloader_1
    {
        int NumberOfCassetteSlots { get; }
        bool IsCasseteInDocker { get; }
        int StageCartridgeOriginSlot { get; }
        enAutoloaderState AutoloaderState { get; }
        bool VacuumTurboAutoOff { get; set; }
        void Initialize();
        void LoadCartridge(int slot);
        void UnloadCartridge();
        enCassetteSlotState GetSlotState(int slot);
        string GetProgressString(enStatusDetails statusDetail);
    }

    /// <summary>The buffer cycle of the autoloader's airlock.</summary>
    public interface IAutoloaderBufferCycle
    {
        IomVacuumRCW.IBufferCycle BufferCycle { get; }
    }

    public interface IAutoloader2
    {
        ISampleManager SampleManager { get; }
        IAutoloaderVacuum AutoloaderVacuum { get; }
        IomVacuumRCW.ITemperatureControl3 TemperatureControl { get; }
    }

    public interface IAutoloader2_1 : IAutoloader2
    {
        new ISampleManager2 SampleManager { get; }
    }

    public interface IAutoloader3_1 : IAutoloader2_1
    {
        IAutoloaderMeasurements AutoloaderMeasurements { get; }
    }
}

namespace IomVacuumRCW
{
    public enum enDewarId
    {
        enDewarId_Unknown, enDewarId_Column_Single, enDewarId_Camera_Primary, enDewarId_Column_DualTop, enDewarId_Camera_Secondary,
        edeiDewar1Upper = enDewarId_Column_DualTop
    }

    public enum enTemperatureStateID { ensteUnknown, ensteWarm, ensteCooling, ensteAtLN2 }
    public enum enVacuumState { enVacuumState_Unknown, enVacuumState_Off, enVacuumState_Backup, enVacuumState_Vent, enVacuumState_On_Pumps, enVacuumState_On_NoPump, enVacuumState_On_Turbo }
    public enum enHolderInsertionState { enHolderInsertionState_None, enHolderInsertionState_ChangingHolder }
    public enum enColumnValvesState { enColumnValvesState_Close, enColumnValvesState_Open, enColumnValvesState_CloseByUser }
    public enum enBufferCycleState { enBufferCycleState_User, enBufferCycleState_Running, enBufferCycleState_Finalising, enBufferCycleState_Locked, enBufferCycleState_PendingAuto }
    public enum enGaugeState { enGaugeState_Off, enGaugeState_On, enGaugeState_Initializing, enGaugeState_NoReading, enGaugeState_TooHigh }
    public enum enTripInterval { enTripInterval_Manual, enTripInterval_Hour, enTripInterval_Day, enTripInterval_Week, enTripInterval_Off }
    public enum enAirlockTMPState { enAirlockTMPState_Null, enAirlockTMPState_Off, enAirlockTMPState_Up, enAirlockTMPState_Running, enAirlockTMPState_Unknown }

    public delegate void LevelChangedHandler(double value);

    public interface IDewar { }

    public interface IDewarEvents_Event
    {
        event LevelChangedHandler RefrigerantLevelChanged;
    }

    public interface ILevelDewar : IDewar
    {
        double GetRefrigerantLevel();
        double GetRemainingTime();
        enDewarId GetType();
    }

    public interface IDewarCollection
    {
        IDewar get_Dewar(enDewarId dewarId);
    }

    public interface ITemperatureControl3
    {
        enTemperatureStateID CurrentState { get; }
        IDewarCollection DewarCollection { get; }
        bool DewarsAreBusyFilling();
        void StartForcedRefill();
    }

    public class coHolderInsertionCycle
    {
        public enHolderInsertionState State { get; set; }
    }

    public interface IBufferCycle
    {
        enBufferCycleState State { get; }
        void Run();
    }

    public interface IGauge
    {
        string Name { get; }
        enGaugeState State { get; }
        double Pressure { get; }
        bool IsUnderflow { get; }
        bool IsOverflow { get; }
        enTripInterval TripInterval { get; }
    }

    public interface IVacuum2
    {
        enVacuumState Status { get; }
        enColumnValvesState ColumnValvesState { get; set; }
        enAirlockTMPState AirlockTMPState { get; }
        coHolderInsertionCycle HolderInsertionCycle { get; }
        object BufferCycle { get; }
        IGauge[] Gauges { get; }
        object[] Dewars { get; }
    }
}

namespace MicroscopeStub
{
    using IomAutoLoaderRCW;
    using IomVacuumRCW;

    /// <summary>The simulated autoloader: a cassette of slots, one of which may be on the stage.</summary>
    public sealed class SimulatedAutoloader : IAutoloader_1, IAutoloader3_1, IAutoloaderEvents_Event, ISampleManager2, ISampleManagerEvents_Event,
        IAutoloaderVacuum, IAutoloaderVacuumEvents_Event, IAutoloaderMeasurements, IAutoloaderBufferCycle
    {
        /// <summary>The buffer cycle of the airlock: it pumps the autoloader's buffer tank (gauge "PAL" of the vacuum).</summary>
        public IBufferCycle BufferCycle => ((Vacuum)SimulatedMicroscope.Current.Vacuum).AutoloaderBufferCycle;

        private readonly enCassetteSlotState[] slots;
        private bool turboAutoOff;

        public SimulatedAutoloader(int numberOfSlots = 12)
        {
            slots = Enumerable.Range(0, numberOfSlots).Select(i => i < 3 ? enCassetteSlotState.eSlotPresent : enCassetteSlotState.eSlotAbsent).ToArray();
        }

        public enAutoloaderState AutoloaderState { get; private set; } = enAutoloaderState.eStateNotInitialized;
        /// <summary>The one-based slot whose cartridge is on the stage; 0 when none is.</summary>
        public int CartridgeOnStage { get; private set; }
        public int NumberOfCassetteSlots => slots.Length;
        public bool IsCasseteInDocker { get; set; } = true;
        public double VibrationLevel { get; set; } = 0.01;
        public TemperatureControl TemperatureControl { get; } = new TemperatureControl();
        ITemperatureControl3 IAutoloader2.TemperatureControl => TemperatureControl;

        public event StateChangedHandler StateChanged;
        public event ProgressChangedHandler ProgressChanged;
        public event BoolChangedHandler CassetteInDockerChanged;
        public event BoolChangedHandler VacuumTurboChanged;
        event StateChangedHandler ISampleManagerEvents_Event.OnStateChanged { add => StateChanged += value; remove => StateChanged -= value; }
        event ProgressChangedHandler ISampleManagerEvents_Event.OnProgressChanged { add => ProgressChanged += value; remove => ProgressChanged -= value; }
        event BoolChangedHandler ISampleManagerEvents_Event.OnCassetteInDockerChanged { add => CassetteInDockerChanged += value; remove => CassetteInDockerChanged -= value; }
        event BoolChangedHandler IAutoloaderVacuumEvents_Event.OnVacuumTurboChanged { add => VacuumTurboChanged += value; remove => VacuumTurboChanged -= value; }

        public bool VacuumTurboAutoOff
        {
            get => turboAutoOff;
            set { turboAutoOff = value; VacuumTurboChanged?.Invoke(value); }
        }

        private void SetState(enAutoloaderState state)
        {
            AutoloaderState = state;
            StateChanged?.Invoke(state);
        }

        private void Progress(enStatusDetails detail) => ProgressChanged?.Invoke(detail);

        public void Initialize()
        {
            Progress(enStatusDetails.stsDetails_Before_Init);
            Progress(enStatusDetails.stsDetails_Before_MappingSlot);
            SetState(enAutoloaderState.eStateReadyForOperation);
            Progress(enStatusDetails.stsDetails_Done);
        }

        /// <summary>Loads the cartridge of a one-based slot onto the stage.</summary>
        public void LoadCartridge(int slot)
        {
            if (AutoloaderState != enAutoloaderState.eStateReadyForOperation)
                throw new InvalidOperationException($"Autoloader is not ready for operation ({AutoloaderState}).");
            if (slot < 1 || slot > slots.Length) throw new ArgumentOutOfRangeException(nameof(slot));
            if (slots[slot - 1] != enCassetteSlotState.eSlotPresent) throw new InvalidOperationException($"Slot {slot} holds no cartridge.");
            if (CartridgeOnStage != 0) throw new InvalidOperationException($"The cartridge of slot {CartridgeOnStage} is on the stage.");
            SetState(enAutoloaderState.eStateCycling);
            Progress(enStatusDetails.stsDetails_Before_NeedleToCartridgeHolder);
            Progress(enStatusDetails.stsDetails_Before_TEMStageCartridgeMove);
            slots[slot - 1] = enCassetteSlotState.eSlotAbsent;
            CartridgeOnStage = slot;
            Progress(enStatusDetails.stsDetails_Done);
            SetState(enAutoloaderState.eStateReadyForUnload);
        }

        public void UnloadCartridge()
        {
            if (CartridgeOnStage == 0) throw new InvalidOperationException("No cartridge on the stage.");
            SetState(enAutoloaderState.eStateCycling);
            Progress(enStatusDetails.stsDetails_Before_TEMStageCartridgeMoveToOrigin);
            slots[CartridgeOnStage - 1] = enCassetteSlotState.eSlotPresent;
            CartridgeOnStage = 0;
            Progress(enStatusDetails.stsDetails_Done);
            SetState(enAutoloaderState.eStateReadyForOperation);
        }

        public enCassetteSlotState GetSlotState(int slot) => slots[slot - 1];

        public string GetProgressString(enStatusDetails statusDetail) => statusDetail.ToString().Replace("stsDetails_", "").Replace('_', ' ');

        int IAutoloader_1.StageCartridgeOriginSlot => CartridgeOnStage;

        // IAutoloader2 / 2_1 / 3_1: the sample manager, vacuum and measurements are facets of this object.
        ISampleManager IAutoloader2.SampleManager => this;
        ISampleManager2 IAutoloader2_1.SampleManager => this;
        public IAutoloaderVacuum AutoloaderVacuum => this;
        public IAutoloaderMeasurements AutoloaderMeasurements => this;

        // ISampleManager
        enAutoloaderSlotInfo ISampleManager.StageCartridgeOriginSlot => (enAutoloaderSlotInfo)CartridgeOnStage;
        public bool IsInitializeAvailable => AutoloaderState != enAutoloaderState.eStateCycling;
        public bool IsLoadCartridgeAvailable => AutoloaderState == enAutoloaderState.eStateReadyForOperation && CartridgeOnStage == 0;
        public IDictionary<enAutoloaderSlotInfo, string> CassetteSlotDescription =>
            Enumerable.Range(1, slots.Length).ToDictionary(i => (enAutoloaderSlotInfo)i, i => $"Slot {i}: {slots[i - 1]}");
        public void StartInitialize() => Initialize();
        public void WaitForInitialize(int timeout) { }
        public void StartLoadCartridge(enAutoloaderSlotInfo slot) => LoadCartridge((int)slot);
        public void WaitForLoadCartridge(int timeout) { }
        public void StartUnloadCartridge() => UnloadCartridge();
        public void WaitForUnloadCartridge(int timeout) { }
        public enCassetteSlotState GetSlotState(enAutoloaderSlotInfo slot) => GetSlotState((int)slot);
        public bool get_IsLoadCartridgeAvailable(enAutoloaderSlotInfo slot) => IsLoadCartridgeAvailable && GetSlotState(slot) == enCassetteSlotState.eSlotPresent;
        public string get_CassetteSlotDescription(enAutoloaderSlotInfo slot) => CassetteSlotDescription[slot];
    }

    public sealed class Dewar : ILevelDewar, IDewarEvents_Event
    {
        private readonly enDewarId id;
        private double level;

        public Dewar(enDewarId id, double level) { this.id = id; this.level = level; }

        public event LevelChangedHandler RefrigerantLevelChanged;

        public double Level
        {
            get => level;
            set { level = value; RefrigerantLevelChanged?.Invoke(value); }
        }

        public double GetRefrigerantLevel() => level;
        /// <summary>Hours left at a use of 10 % an hour.</summary>
        public double GetRemainingTime() => level / 10.0;
        public new enDewarId GetType() => id;
    }

    public sealed class TemperatureControl : ITemperatureControl3, IDewarCollection
    {
        public Dictionary<enDewarId, IDewar> Dewars { get; } = new Dictionary<enDewarId, IDewar>
        {
            [enDewarId.enDewarId_Column_DualTop] = new Dewar(enDewarId.enDewarId_Column_DualTop, 80),
            [enDewarId.enDewarId_Column_Single] = new Dewar(enDewarId.enDewarId_Column_Single, 75),
        };

        public enTemperatureStateID CurrentState { get; set; } = enTemperatureStateID.ensteAtLN2;
        public IDewarCollection DewarCollection => this;
        public bool Filling { get; private set; }
        public IDewar get_Dewar(enDewarId dewarId) => Dewars.TryGetValue(dewarId, out var dewar) ? dewar : null;
        public bool DewarsAreBusyFilling() => Filling;

        /// <summary>Fills every dewar to 100 %.</summary>
        public void StartForcedRefill()
        {
            Filling = true;
            foreach (var dewar in Dewars.Values.OfType<Dewar>()) dewar.Level = 100;
            Filling = false;
        }
    }

    public sealed class Gauge : IGauge
    {
        public string Name { get; set; }
        public enGaugeState State { get; set; } = enGaugeState.enGaugeState_On;
        public double Pressure { get; set; }
        public bool IsUnderflow => false;
        public bool IsOverflow => false;
        public enTripInterval TripInterval { get; set; } = enTripInterval.enTripInterval_Off;
    }

    /// <summary>A buffer cycle: running it pumps its buffer tank down to the tank's base pressure.</summary>
    public sealed class BufferCycle : IBufferCycle
    {
        private readonly Gauge tank;
        private readonly double basePressure;

        public BufferCycle(Gauge tank, double basePressure) { this.tank = tank; this.basePressure = basePressure; }

        public enBufferCycleState State { get; private set; } = enBufferCycleState.enBufferCycleState_User;
        public void Run() => tank.Pressure = basePressure;
    }

    public sealed class Vacuum : IVacuum2
    {
        public Vacuum()
        {
            BufferCycle = new BufferCycle((Gauge)Gauges[2], 1e-3);
            AutoloaderBufferCycle = new BufferCycle((Gauge)Gauges[3], 1e-3);
        }

        public enVacuumState Status { get; set; } = enVacuumState.enVacuumState_On_Turbo;
        public enColumnValvesState ColumnValvesState { get; set; } = enColumnValvesState.enColumnValvesState_Open;
        public enAirlockTMPState AirlockTMPState { get; set; } = enAirlockTMPState.enAirlockTMPState_Off;
        public coHolderInsertionCycle HolderInsertionCycle { get; set; }
        /// <summary>The column's buffer cycle (it pumps the buffer tank P4).</summary>
        public object BufferCycle { get; }
        public BufferCycle AutoloaderBufferCycle { get; }
        /// <summary>Column (IGPco), prevacuum (PPm), buffer tank (P4) and autoloader buffer tank (PAL), in mbar.</summary>
        public IGauge[] Gauges { get; } =
        {
            new Gauge { Name = "IGPco", Pressure = 2e-6 },
            new Gauge { Name = "PPm", Pressure = 1e-2 },
            new Gauge { Name = "P4", Pressure = 5e-2 },
            new Gauge { Name = "PAL", Pressure = 5e-2 },
        };
        public object[] Dewars => new object[0];
    }
}
