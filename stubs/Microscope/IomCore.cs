// Stands in for the microscope server's COM interop (IomCoreRCW, IomComercialInfoRCW, IomStageRCW): a simulated
// instrument that keeps its state in memory (SimulatedMicroscope.Current) and answers through the interfaces the
// instrument layer calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IomCoreRCW
{
    public interface IColumn3
    {
        object Column { get; }
        object Optics { get; }
        object Source { get; }
        object Stage { get; }
        IEnumerable ApertureMechanisms { get; }
    }

    public interface IInstrument4
    {
        IColumn3 Column { get; }
        object CommercialInfo { get; }
        object AutoLoader { get; }
        object Vacuum { get; }
        IDetectors4 Detectors { get; }
        object EnergyFilter { get; }
        object Scan { get; }
        object CmosProtector { get; }
        object IntegratedVibrationIsolationSystem { get; }
        IFluScreens FluScreens { get; }
    }

    public interface IFluScreens
    {
        object FluScreen2 { get; }
    }

    public interface IInstrument4Connection
    {
        void Connect();
        IInstrument4 Instrument { get; }
    }

    /// <summary>Connects to the simulated microscope of this process.</summary>
    public class Instrument4ConnectionClass : IInstrument4Connection
    {
        public IInstrument4 Instrument { get; private set; }

        public void Connect()
        {
            var microscope = MicroscopeStub.SimulatedMicroscope.Current;
            if (!microscope.ServerRunning) throw new InvalidOperationException("The microscope server is not running.");
            Instrument = microscope;
        }
    }
}

namespace IomComercialInfoRCW
{
    public enum enProductFamily { ePF1990S, ePF2000S, ePFProSpot }
    public enum enFieldEmissionSourceType { eESTSchottky, eESTCold }
    public enum enCondenserLensSystem { eCLSNone, eCLS1, eCLS2 }
    public enum enCompuStagePiezoConfiguration { eCompuStagePiezoConfigAbove, eCompuStagePiezoConfigBelow, eCompuStagePiezoConfigAtXY }
    public enum enLensType { eOLT_CLA, eOLT_LOSB25, eOLT_LOSB27, eOLT_LOSB32, eOLT_LOSV12, eOLT_LOSV18, eOLT_LOSV24, eOLT_STD_ISOMETRIC, eOLT_STD_NONISOMETRIC, eOLT_USER }

    public interface IConfiguration
    {
        string ServerVersion { get; }
        enProductFamily ProductFamily { get; }
        string ProductId { get; }
        bool StemAvailable { get; }
        bool ProbeCorrectorAvailable { get; }
        bool ImageCorrectorAvailable { get; }
        bool FluCamAvailable { get; }
        bool PhasePlateAvailable { get; }
        bool AutomaticAperturesAvailable { get; }
        string BuildVersion { get; }
        bool MonochromatorAvailable { get; }
        enFieldEmissionSourceType FieldEmissionSourceType { get; }
        enCondenserLensSystem CondenserLensSystem { get; }
        enCompuStagePiezoConfiguration CompuStagePiezoConfiguration { get; }
        bool AutomatedCryoBoxAvailable { get; }
        bool AutoloaderAvailable { get; }
        string InstrumentSerial { get; }
        enLensType LensType { get; }
        bool LorentzModeAvailable { get; }
    }
}

namespace IomStageRCW
{
    public enum enStageAxis { enStageAxis_X = 1, enStageAxis_Y = 2, enStageAxis_Z = 4, enStageAxis_Alpha = 8, enStageAxis_Beta = 16, enStageAxisX = 1, enStageAxisY = 2, enStageAxisZ = 4, enStageAxisA = 8, enStageAxisB = 16 }
    public enum enStageState { enStageState_Ready, enStageState_NotReady, enStageState_NoTemp, enStageState_HeatingExternal, enStageState_Cooling }
    public enum enHolderType { enHolderType_Single, enHolderType_DoubleTilt, enHolderType_HighLowTension, enHolderType_QuadHolder, enHolderType_Cartridge, enHolderType_Autoloader }
    public enum enHolderAxisType { enSingleTilt, enDoubleTilt, enRotation, enPlate, enHolderAxisType_EucentricTiltRotation }
    public enum enHolderAxisMovement { enHolderAxisMovement_Stopped, enHolderAxisMovement_Moving, enHolderAxisMovement_Open, enHolderAxisMovement_Closed, enHolderAxisMovement_Idle }

    public interface StagePosition
    {
        double x { get; set; }
        double y { get; set; }
        double z { get; set; }
        double a { get; set; }
        double b { get; set; }
    }

    public class StagePositionClass : StagePosition
    {
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public double a { get; set; }
        public double b { get; set; }
    }

    public interface StageVelocity
    {
        double x { get; set; }
        double y { get; set; }
        double z { get; set; }
        double a { get; set; }
        double b { get; set; }
    }

    public class StageVelocityClass : StageVelocity
    {
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public double a { get; set; }
        public double b { get; set; }
    }

    public interface SpecimenHolder
    {
        string Name { get; }
        enHolderType Type { get; }
        enHolderAxisType AxisType { get; }
        enHolderAxisMovement AxisMovement { get; }
    }

    public delegate void StageStateChangedHandler(enStageState state);

    public delegate void StagePositionChangedHandler(StagePosition position);

    public interface IStageEvents_Event
    {
        event StageStateChangedHandler StateChanged;
        event StagePositionChangedHandler PositionChanged;
    }

    public interface IIStageAxisParams
    {
        void GetPositionMinMax(out double min, out double max);
    }

    public interface IStage
    {
        enStageState State { get; }
        StagePosition Position { get; }
        StagePosition MeasurePosition();
        bool IsCableDetected { get; }
        bool IsHolderDetected { get; }
        bool InSelectHolderState { get; }
        bool CableConnected { set; }
        bool HolderInserted { set; }
        IEnumerable AvailableSpecimenHolders { get; }
        IEnumerable SelectableSpecimenHolders { get; }
        SpecimenHolder SelectedSpecimenHolder { get; }
        IPiezoStage PiezoStage { get; }
        IIStageAxisParams get_AxisParams(enStageAxis axis);
        void Move(StagePosition position, int axisMask);
        void MoveWithSpeed(StagePosition position, enStageAxis axis, double speed);
        void SelectSpecimenHolder(SpecimenHolder holder);
        void StartAlphaWobbler(double amplitude);
        void StopAlphaWobbler();
        void StartJoggingAxis(enStageAxis axis, double speed);
        void StopJoggingAxis(enStageAxis axis);
    }
}
