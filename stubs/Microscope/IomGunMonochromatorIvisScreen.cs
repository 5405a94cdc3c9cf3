// Stands in for the microscope server's gun, monochromator, vibration isolation and fluorescent screen interop
// (IomGunRCW, IomMonochromatorRCW, IomIVISRCW, IomFluscreenRCW):
// the simulated source keeps its high tension, the screen its position and current.
using System;

namespace IomGunRCW
{
    public enum enSourceType { enSourceType_ThermionicEmission, enSourceType_FieldEmission }
    public enum enHighVoltageState { enHighVoltageState_Off, enHighVoltageState_On, enHighVoltageState_Disabled, enHighVoltageState_Busy }
    public enum enFieldEmissionGunTipType { enFieldEmissionGunTipType_Schottky, enFieldEmissionGunTipType_ColdFieldEmission }

    public delegate void DoubleChangedHandler(double value);
    public delegate void HighVoltageStateChangedHandler(enHighVoltageState value);
    public delegate void BoolChangedHandler(bool value);

    public interface IThermionicSourceEvents_Event
    {
        event DoubleChangedHandler HighVoltageChanged;
        event HighVoltageStateChangedHandler HighVoltageStateChanged;
        event BoolChangedHandler RecoveringFromFlashoverChanged;
    }

    public interface IFieldEmissionSourceEvents_Event
    {
        event DoubleChangedHandler HighVoltageChanged;
        event HighVoltageStateChangedHandler HighVoltageStateChanged;
    }

    public interface IFieldEmissionGunInfo { enFieldEmissionGunTipType TipType { get; } }
    public interface IFieldEmissionGun { object GunInfo { get; } }
    public interface IFieldEmissionGun2 : IFieldEmissionGun { }

    public interface ISourceAlignments
    {
        enHighVoltageState HighVoltageState { get; }
        double LastMeasuredEmissionCurrent { get; }
        bool ConditioningIsOn { get; }
        void SetConditioning(bool on);
    }

    public interface IThermionicSource
    {
        void StartGoingToFilamentStandby();
        bool IsRecoveringFromFlashover { get; }
    }

    public interface ISource
    {
        double HighVoltage { get; }
        void SetHighVoltageAsync(double value);
        enHighVoltageState HighVoltageState { get; }
        double LastMeasuredHighVoltage { get; }
        enSourceType Type { get; }
        void SetHighVoltageOn();
        void SetHighVoltageOff();
        double MeasureHighVoltage();
        void GetHighVoltageRange(out double min, out double max);
        double[] HighVoltageFixedValues { get; }
        double[] HighVoltageFixedFreeSteps { get; }
        object Monochromator { get; }
    }

    public interface ISource2 : ISource { object Gun { get; } }
    public interface ISource2_1 : ISource2 { }

    /// <summary>The simulated field emission gun: high tension 0..300 kV in the fixed steps the server offers.</summary>
    public sealed class SimulatedSource : ISource2_1, ISourceAlignments, IFieldEmissionSourceEvents_Event, IFieldEmissionGun2, IFieldEmissionGunInfo
    {
        private double highVoltage = 300000;
        private enHighVoltageState state = enHighVoltageState.enHighVoltageState_On;

        public event DoubleChangedHandler HighVoltageChanged;
        public event HighVoltageStateChangedHandler HighVoltageStateChanged;

        public double HighVoltage => highVoltage;

        public void SetHighVoltageAsync(double value)
        {
            GetHighVoltageRange(out var min, out var max);
            if (value < min || value > max) throw new ArgumentOutOfRangeException(nameof(value));
            highVoltage = value;
            HighVoltageChanged?.Invoke(value);
        }

        public enHighVoltageState HighVoltageState => state;
        public double LastMeasuredHighVoltage => highVoltage;
        public enSourceType Type => enSourceType.enSourceType_FieldEmission;
        public void SetHighVoltageOn() { state = enHighVoltageState.enHighVoltageState_On; HighVoltageStateChanged?.Invoke(state); }
        public void SetHighVoltageOff() { state = enHighVoltageState.enHighVoltageState_Off; HighVoltageStateChanged?.Invoke(state); }
        public double MeasureHighVoltage() => state == enHighVoltageState.enHighVoltageState_On ? highVoltage : 0;
        public void GetHighVoltageRange(out double min, out double max) { min = 0; max = 300000; }
        public double[] HighVoltageFixedValues { get; } = { 60000, 80000, 120000, 200000, 300000 };
        public double[] HighVoltageFixedFreeSteps { get; } = { 1000, 10000 };
        public object Monochromator { get; set; } = new IomMonochromatorRCW.SimulatedMonochromator();
        public object Gun => this;
        public object GunInfo => this;
        public enFieldEmissionGunTipType TipType => enFieldEmissionGunTipType.enFieldEmissionGunTipType_Schottky;
        public double LastMeasuredEmissionCurrent { get; set; } = 4e-6;
        public bool ConditioningIsOn { get; private set; }
        public void SetConditioning(bool on) => ConditioningIsOn = on;
    }
}

namespace IomMonochromatorRCW
{
    public enum enMonochromatorState { enMonochromatorState_Unknown, enMonochromatorState_Off, enMonochromatorState_On }

    public delegate void MonochromatorStateChangedHandler(enMonochromatorState state);

    public interface IMonochromatorEvents_Event { event MonochromatorStateChangedHandler StateChanged; }
    public interface IMonochromator { enMonochromatorState State { get; } }
    public interface IMonochromator2 : IMonochromator { }

    public sealed class SimulatedMonochromator : IMonochromator2, IMonochromatorEvents_Event
    {
        public event MonochromatorStateChangedHandler StateChanged;
        private enMonochromatorState state = enMonochromatorState.enMonochromatorState_Off;
        public enMonochromatorState State
        {
            get => state;
            set { state = value; StateChanged?.Invoke(value); }
        }
    }
}

namespace IomIVISRCW
{
    public enum enIVISState { enIVISState_Unknown, enIVISState_Off, enIVISState_On }
    public delegate void IVISStateChangedHandler(enIVISState state);
    public interface IIVISEvents_Event { event IVISStateChangedHandler StateChanged; }
    public interface IIVIS { enIVISState State { get; } }

    /// <summary>The simulated vibration isolation: on unless switched.</summary>
    public sealed class SimulatedIvis : IIVIS, IIVISEvents_Event
    {
        private enIVISState state = enIVISState.enIVISState_On;
        public event IVISStateChangedHandler StateChanged;
        public enIVISState State
        {
            get => state;
            set { state = value; StateChanged?.Invoke(value); }
        }
    }
}

namespace IomFluscreenRCW
{
    public enum enScreenInsertionState_e { enScreenInsertionState_Unknown, enScreenInsertionState_Inserted, enScreenInsertionState_Retracted, enScreenInsertionState_Moving }

    public interface IScreenCurrent
    {
        bool IsCalibrated { get; }
        double CalibratedScreenCurrent { get; }
        double RawScreenCurrent { get; }
    }

    public sealed class ScreenCurrent : IScreenCurrent
    {
        public bool IsCalibrated { get; set; }
        public double CalibratedScreenCurrent { get; set; }
        public double RawScreenCurrent { get; set; }
    }

    /// <summary>The simulated fluorescent screen: inserted or retracted; it measures the beam current while inserted.</summary>
    public class IFluScreen2
    {
        public enScreenInsertionState_e InsertionState { get; private set; } = enScreenInsertionState_e.enScreenInsertionState_Retracted;
        public enScreenInsertionState_e SmallScreenInsertionState { get; set; } = enScreenInsertionState_e.enScreenInsertionState_Retracted;
        public double BeamCurrent { get; set; } = 1e-9;
        public IScreenCurrent LastMeasuredScreenCurrent { get; private set; } = new ScreenCurrent();
        public enScreenInsertionState_e GetInsertionState() => InsertionState;
        public enScreenInsertionState_e GetSmallScreenInsertionState() => SmallScreenInsertionState;
        public void Insert() => InsertionState = enScreenInsertionState_e.enScreenInsertionState_Inserted;
        public void Retract() => InsertionState = enScreenInsertionState_e.enScreenInsertionState_Retracted;

        public IScreenCurrent MeasureScreenCurrent()
        {
            var current = InsertionState == enScreenInsertionState_e.enScreenInsertionState_Inserted ? BeamCurrent : 0;
            LastMeasuredScreenCurrent = new ScreenCurrent { IsCalibrated = true, CalibratedScreenCurrent = current, RawScreenCurrent = current };
            return LastMeasuredScreenCurrent;
        }
    }
}
