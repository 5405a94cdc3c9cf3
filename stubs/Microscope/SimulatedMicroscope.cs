// Stands in for the microscope and its server: one simulated instrument per process that keeps its state
// (server version, configuration, stage position, holder, jogging axes and alpha wobbler) and serves the interop
// interfaces of the stand-in: cameras, STEM and EDX detectors, energy filter, vibration isolation and the rest.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IomComercialInfoRCW;
using IomCoreRCW;
using IomStageRCW;

namespace MicroscopeStub
{
    public sealed class SimulatedMicroscope : IInstrument4, IColumn3, IFluScreens, IConfiguration, IStage, IStageEvents_Event, IDetectors4
    {
        public static SimulatedMicroscope Current { get; set; } = new SimulatedMicroscope();

        /// <summary>False simulates a server that cannot be reached.</summary>
        public bool ServerRunning { get; set; } = true;

        // Configuration (commercial info)
        public string ServerVersion { get; set; } = "7.2.0.0";
        public enProductFamily ProductFamily { get; set; } = enProductFamily.ePFProSpot;
        public string ProductId { get; set; } = "SIM-TEM";
        public bool StemAvailable { get; set; } = true;
        public bool ProbeCorrectorAvailable { get; set; }
        public bool ImageCorrectorAvailable { get; set; }
        public bool FluCamAvailable { get; set; } = true;
        public bool PhasePlateAvailable { get; set; }
        public bool AutomaticAperturesAvailable { get; set; }
        public string BuildVersion { get; set; } = "7.2.0.0";
        public bool MonochromatorAvailable { get; set; } = true;
        public enFieldEmissionSourceType FieldEmissionSourceType { get; set; } = enFieldEmissionSourceType.eESTSchottky;
        public enCondenserLensSystem CondenserLensSystem { get; set; } = enCondenserLensSystem.eCLS2;
        public enCompuStagePiezoConfiguration CompuStagePiezoConfiguration { get; set; } = enCompuStagePiezoConfiguration.eCompuStagePiezoConfigAtXY;
        public bool AutomatedCryoBoxAvailable { get; set; }
        public bool AutoloaderAvailable { get; set; } = true;
        public string InstrumentSerial { get; set; } = "0001";
        public enLensType LensType { get; set; } = enLensType.eOLT_STD_ISOMETRIC;
        public bool LorentzModeAvailable { get; set; }

        // Instrument
        IColumn3 IInstrument4.Column => this;
        public object CommercialInfo => this;
        public object AutoLoader { get; set; } = new SimulatedAutoloader();
        public object Vacuum { get; set; } = new Vacuum();
        public IDetectors4 Detectors => this;
        public IEnumerable Cameras => CameraList.ToArray();
        public IEnumerable Cameras2 => CameraList.ToArray();
        public IEnumerable Stem => StemDetectorList.ToArray();
        public List<IomAcquisitionStemRCW.IStemDetector> StemDetectorList { get; } = new List<IomAcquisitionStemRCW.IStemDetector>
        {
            new IomAcquisitionStemRCW.SimulatedStemDetector("HAADF"),
            new IomAcquisitionStemRCW.SimulatedMultiSegmentStemDetector("DF4"),
        };
        public IEnumerable Edx => EdxDetectorList.ToArray();
        public List<IomAcquisitionEdxRCW.IEdxDetector2> EdxDetectorList { get; } = new List<IomAcquisitionEdxRCW.IEdxDetector2> { new IomAcquisitionEdxRCW.SimulatedEdxDetector("EDX", "Simulated SDD") };
        public List<IomAcquisitionCameraRCW.ICameraDetector2> CameraList { get; } = new List<IomAcquisitionCameraRCW.ICameraDetector2>
        {
            new IomAcquisitionCameraRCW.SimulatedCeta("BM-Ceta"),
            new IomAcquisitionCameraRCW.SimulatedFalcon("BM-Falcon"),
            new IomAcquisitionCameraRCW.SimulatedCamera("BM-Generic", "Generic camera", IomAcquisitionCameraRCW.enCameraLocation.BottomMount, 2048, 15e-6),
            new IomAcquisitionCameraRCW.SimulatedBioQuantum("BM-BioQuantum"),
            new IomAcquisitionCameraRCW.SimulatedFlucam("Flucam"),
            new IomAcquisitionCameraRCW.SimulatedCapCeta("BM-CetaF"),
            new IomAcquisitionCameraRCW.SimulatedFalcon("BM-Falcon4", "Falcon 4"),
        };
        public object EnergyFilter { get; set; } = new IomEnergyFilterRCW.SimulatedEnergyFilter();
        public object Scan { get; set; } = new IomAcquisitionScanRCW.SimulatedScan();
        public object CmosProtector { get; set; } = new IomAcquisitionCameraRCW.CmosProtector();
        public object IntegratedVibrationIsolationSystem { get; set; } = new IomIVISRCW.SimulatedIvis();
        public IFluScreens FluScreens => this;
        public object FluScreen2 { get; set; } = new IomFluscreenRCW.IFluScreen2();

        // Column
        object IColumn3.Column => ColumnObject;
        public object ColumnObject { get; set; } = new IomOpticsRCW.IColumn2_2();
        public object Optics { get; set; } = new IomOpticsRCW.IOptics2();
        public object Source { get; set; } = new IomGunRCW.SimulatedSource();
        object IColumn3.Stage => this;
        public IEnumerable ApertureMechanisms { get; set; } = new object[0];

        // Stage
        private sealed class Holder : SpecimenHolder
        {
            public string Name { get; set; }
            public enHolderType Type { get; set; }
            public enHolderAxisType AxisType { get; set; }
            public enHolderAxisMovement AxisMovement { get; set; } = enHolderAxisMovement.enHolderAxisMovement_Idle;
        }

        private sealed class AxisParams : IIStageAxisParams
        {
            private readonly double min, max;
            public AxisParams(double min, double max) { this.min = min; this.max = max; }
            public void GetPositionMinMax(out double min, out double max) { min = this.min; max = this.max; }
        }

        private readonly List<Holder> holders = new List<Holder>
        {
            new Holder { Name = "Single Tilt", Type = enHolderType.enHolderType_Single, AxisType = enHolderAxisType.enSingleTilt },
            new Holder { Name = "Double Tilt", Type = enHolderType.enHolderType_DoubleTilt, AxisType = enHolderAxisType.enDoubleTilt },
            new Holder { Name = "Autoloader", Type = enHolderType.enHolderType_Autoloader, AxisType = enHolderAxisType.enSingleTilt },
        };

        /// <summary>Axis limits: X, Y, Z in meters; alpha, beta in radians.</summary>
        public Dictionary<enStageAxis, (double Min, double Max)> Limits { get; } = new Dictionary<enStageAxis, (double, double)>
        {
            [enStageAxis.enStageAxis_X] = (-1e-3, 1e-3),
            [enStageAxis.enStageAxis_Y] = (-1e-3, 1e-3),
            [enStageAxis.enStageAxis_Z] = (-0.375e-3, 0.375e-3),
            [enStageAxis.enStageAxis_Alpha] = (-70 * Math.PI / 180, 70 * Math.PI / 180),
            [enStageAxis.enStageAxis_Beta] = (-30 * Math.PI / 180, 30 * Math.PI / 180),
        };

        private readonly StagePositionClass position = new StagePositionClass();
        private Holder selectedHolder;

        public SimulatedMicroscope() { selectedHolder = holders[2]; }

        private enStageState state = enStageState.enStageState_Ready;

        public event StageStateChangedHandler StateChanged;
        public event StagePositionChangedHandler PositionChanged;

        public enStageState State
        {
            get => state;
            set { state = value; StateChanged?.Invoke(value); }
        }
        /// <summary>The position now: jogging axes have moved on, the alpha wobbler swings alpha about its centre.</summary>
        public StagePosition Position
        {
            get
            {
                FoldJogs();
                var wobble = wobbler.Amplitude * Math.Sin(2 * Math.PI * (DateTime.UtcNow - wobbler.Since).TotalSeconds / WobblerPeriod);
                return new StagePositionClass { x = position.x, y = position.y, z = position.z, a = position.a + wobble, b = position.b };
            }
        }
        public StagePosition MeasurePosition() => Position;
        public bool IsCableDetected { get; set; } = true;
        public bool IsHolderDetected { get; set; } = true;
        public bool InSelectHolderState { get; set; }
        public bool CableConnected { set => IsCableDetected = value; }
        public bool HolderInserted { set => IsHolderDetected = value; }
        public IEnumerable AvailableSpecimenHolders => holders.ToArray();
        public IEnumerable SelectableSpecimenHolders => holders.ToArray();
        public SpecimenHolder SelectedSpecimenHolder => selectedHolder;
        public IPiezoStage PiezoStage { get; set; } = new SimulatedPiezoStage();
        /// <summary>Seconds per swing of the alpha wobbler.</summary>
        public const double WobblerPeriod = 1.0;
        /// <summary>Jog speed 1 (the largest): metres per second on x, y, z, radians per second on alpha and beta.</summary>
        public static double MaximumJogSpeed(enStageAxis axis) => axis <= enStageAxis.enStageAxis_Z ? 1e-5 : 0.1;
        private (double Amplitude, DateTime Since) wobbler;
        private readonly Dictionary<enStageAxis, (double Speed, DateTime Since)> jogs = new Dictionary<enStageAxis, (double, DateTime)>();

        /// <summary>Moves each jogging axis on by speed x time since the last look, stopping at its limits.</summary>
        private void FoldJogs()
        {
            var now = DateTime.UtcNow;
            foreach (var axis in jogs.Keys.ToList())
            {
                var (speed, since) = jogs[axis];
                var value = Get(position, axis) + speed * MaximumJogSpeed(axis) * (now - since).TotalSeconds;
                Set(position, axis, Math.Max(Limits[axis].Min, Math.Min(Limits[axis].Max, value)));
                jogs[axis] = (speed, now);
            }
        }

        public IIStageAxisParams get_AxisParams(enStageAxis axis) => new AxisParams(Limits[axis].Min, Limits[axis].Max);

        /// <summary>Moves the axes in the mask to the position; a target outside the limits is refused.</summary>
        public void Move(StagePosition target, int axisMask)
        {
            FoldJogs();
            foreach (enStageAxis axis in Enum.GetValues(typeof(enStageAxis)))
            {
                if ((axisMask & (int)axis) == 0) continue;
                var value = Get(target, axis);
                if (value < Limits[axis].Min || value > Limits[axis].Max)
                    throw new ArgumentException($"{axis} outside [{Limits[axis].Min}, {Limits[axis].Max}]", nameof(target));
            }
            foreach (enStageAxis axis in Enum.GetValues(typeof(enStageAxis)))
                if ((axisMask & (int)axis) != 0) Set(position, axis, Get(target, axis));
            PositionChanged?.Invoke(Position);
        }

        public void MoveWithSpeed(StagePosition target, enStageAxis axis, double speed) => Move(target, (int)axis);

        public void SelectSpecimenHolder(SpecimenHolder holder)
        {
            selectedHolder = holders.First(h => h.Name == holder.Name);
            InSelectHolderState = false;
        }

        public void StartAlphaWobbler(double amplitude) => wobbler = (amplitude, DateTime.UtcNow);
        public void StopAlphaWobbler() => wobbler = (0, DateTime.UtcNow);

        /// <summary>Jogs an axis at a speed from -1 to 1 of its maximum jog speed until stopped.</summary>
        public void StartJoggingAxis(enStageAxis axis, double speed)
        {
            FoldJogs();
            jogs[axis] = (speed, DateTime.UtcNow);
        }

        public void StopJoggingAxis(enStageAxis axis)
        {
            FoldJogs();
            jogs.Remove(axis);
            PositionChanged?.Invoke(Position);
        }

        private static double Get(StagePosition p, enStageAxis axis)
        {
            switch (axis)
            {
                case enStageAxis.enStageAxis_X: return p.x;
                case enStageAxis.enStageAxis_Y: return p.y;
                case enStageAxis.enStageAxis_Z: return p.z;
                case enStageAxis.enStageAxis_Alpha: return p.a;
                default: return p.b;
            }
        }

        private static void Set(StagePosition p, enStageAxis axis, double value)
        {
            switch (axis)
            {
                case enStageAxis.enStageAxis_X: p.x = value; break;
                case enStageAxis.enStageAxis_Y: p.y = value; break;
                case enStageAxis.enStageAxis_Z: p.z = value; break;
                case enStageAxis.enStageAxis_Alpha: p.a = value; break;
                default: p.b = value; break;
            }
        }
    }
}
