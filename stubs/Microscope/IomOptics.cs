// Stands in for the microscope server's optics interop (IomOpticsRCW): the column mode, lenses, deflectors,
// stigmators, magnifications and camera lengths of the simulated microscope, holding their values in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rendario.Common.gen;

namespace IomOpticsRCW
{
    public enum enColumnOperatingMode { enColumnOperatingMode_Tem, enColumnOperatingMode_Stem, enTEMImaging = enColumnOperatingMode_Tem }
    public enum enProjectorMode { enProjectorMode_Imaging, enProjectorMode_Diffraction, enProjectorMode_Stem, enImagingMode = enProjectorMode_Imaging, enDiffractionMode = enProjectorMode_Diffraction, TEM = enProjectorMode_Imaging, STEM = enProjectorMode_Stem }
    public enum enProbeMode { enProbeMode_Tem, enProbeMode_Stem, enWelterenProbe }
    public enum enIlluminationMode_e { enBeamSpotsize, enAlpha, enIllum_c1c2c3CalcMode, Parallel }
    public enum enIlluminationProbeSubMode { enSPA, enSP, enc1c2c3Calc }
    public enum enIlluminationFreeSubMode { enFM, Image, enc1c2c3Calc }
    public enum enZoomMode { ManualIntensity, Zoom }
    public enum enEftemMode { enEftemOff, enEftemOn }
    public enum enObjectiveMode { Tem, LowMagMode, Mag2 }
    public enum enMagnificationSubMode { enMagnificationSubMode_TemNormal, enMagnificationSubMode_LowMag, enMagnificationSubMode_Mag2, enMagnificationSubMode_Stem }
    public enum enDeflector { Beam, Gun, DC_Image, enDeflector_ImageDcAlignment, enumBeamDeflectorAC, enumCondenserDeflectorDC }
    public enum enLens { TwoCondenserLens, ThreeCondenserLens, MiniCondenserLens, Objective, enumC3Lens = ThreeCondenserLens, enumObjectiveLens = Objective }
    public enum enStigmator { Condenser2, Gun, Diffraction, Objective, enCondenserStigmator3Fold, enCondenserStigmatorComa, enCondenserStigmatorCoarse2 }
    public enum enStemFocusStrategy { Default, StemIntensity, BeamSetupStrategy }
    public enum enNormalizationProperty { enNormalizationAll, enNormalizationCondenser, enNormalizationObjective, enNormalizationProjector }

    public class IColumnMode2
    {
        public enColumnOperatingMode ColumnOperatingMode { get; set; }
        public enProjectorMode ProjectorMode { get; set; }
        public enProbeMode ProbeMode { get; set; }
        public enIlluminationMode_e IlluminationMode { get; set; }
        public enIlluminationProbeSubMode IlluminationProbeSubMode { get; set; }
        public enIlluminationFreeSubMode IlluminationFreeSubMode { get; set; }
        public enZoomMode ZoomMode { get; set; }
        public enEftemMode EftemMode { get; set; }
        public enObjectiveMode ObjectiveMode { get; set; }

        public IColumnMode2 Clone() => (IColumnMode2)MemberwiseClone();
    }

    public interface INormalization
    {
        bool AutoNormalizeEnabled { get; set; }
        void Execute(enNormalizationProperty[] properties);
    }

    public class Normalization : INormalization
    {
        public bool AutoNormalizeEnabled { get; set; } = true;
        public List<enNormalizationProperty[]> Executed { get; } = new List<enNormalizationProperty[]>();
        public void Execute(enNormalizationProperty[] properties) => Executed.Add(properties);
    }

    public delegate void ModeChangedHandler(IColumnMode2 mode);

    public interface IColumn2Events_Event
    {
        event ModeChangedHandler ColumnModeChanged;
    }

    public delegate void MagnificationChangedHandler(IMagnification magnification);
    public delegate void FieldOfViewChangedHandler(CoordinateFloat fieldOfView);

    public interface IOptics2Events_Event
    {
        event MagnificationChangedHandler MagnificationChanged;
        event FieldOfViewChangedHandler FullScanFieldOfViewChanged;
    }

    public class IBeamStopper
    {
        public bool IsInserted { get; set; }
        public bool IsAvailable { get; set; } = true;
        public void Insert() => IsInserted = true;
        public void Retract() => IsInserted = false;
    }

    /// <summary>The column: its mode, scan rotation, blanker and focus strategy.</summary>
    public class IColumn2_2 : IColumn2Events_Event
    {
        private IColumnMode2 mode = new IColumnMode2();

        public event ModeChangedHandler ColumnModeChanged;

        public IColumnMode2 GetMode() => mode.Clone();

        public void SetMode(IColumnMode2 value)
        {
            mode = value.Clone();
            ColumnModeChanged?.Invoke(GetMode());
        }

        public double ScanRotation { get; set; }
        public double GetScanRotation() => ScanRotation;
        public void SetScanRotation(double value) => ScanRotation = value;
        public bool ShutterOverrideOn { get; set; }
        public object BeamStopper { get; set; }
        public bool ZoomModeAvailable { get; set; } = true;
        public enStemFocusStrategy StemFocusStrategy { get; set; }
        public INormalization Normalization { get; } = new Normalization();
        public bool BeamBlanked { get; private set; }
        public void BlankBeam() => BeamBlanked = true;
        public void UnblankBeam() => BeamBlanked = false;
        public bool GetBeamBlanked() => BeamBlanked;
    }

    public class IMagnification
    {
        public double DisplayValue { get; set; }
        public double NominalValue { get; set; }
        public enMagnificationSubMode MagnificationSubMode { get; set; }
        public enObjectiveMode ObjectiveMode { get; set; }
    }

    public class ICameraLength
    {
        public double DisplayValue { get; set; }
        public double NominalValue { get; set; }
        public enObjectiveMode ObjectiveMode { get; set; }
    }

    public class ILens
    {
        public double OutputValue { get; set; }
    }

    public class IC2Lens : ILens { }

    public class IC3LensAlignments { public double ImageDistanceParallel { get; set; } = 1.0; }

    public class IC3Lens : ILens
    {
        public IC3LensAlignments Alignments { get; } = new IC3LensAlignments();
        public double ImageDistanceParallelOffset { get; set; }
    }

    public class IMiniCondenserLensAlignments { public double InputValue { get; set; } }

    public class IMiniCondenserLens : ILens
    {
        public IMiniCondenserLensAlignments Alignments { get; } = new IMiniCondenserLensAlignments();
    }

    public class ILensProperties { public double SphericalAberrationCoefficient { get; set; } = 2.7e-3; }

    public class IObjectiveLens : ILens
    {
        public ILensProperties LensProperties { get; } = new ILensProperties();
    }

    /// <summary>A set of 2D deflector alignment values, each a coordinate pair.</summary>
    public class IDeflectorAlignments
    {
        public CoordinateFloat Tilt { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat Shift { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat TiltPivotPoint { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat ShiftPivotPoint { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat PerpendicularCorrection { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat LowerCorrection { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat TiltOffset { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat SpotList { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat MagnificationDependentShiftCorrection { get; set; } = new CoordinateFloatClass();
    }

    public class ICondenserDcDeflectorAlignments : IDeflectorAlignments { }
    public class IImageDcDeflectorAlignments : IDeflectorAlignments { }
    public class IAcDeflectorAlignments : IDeflectorAlignments { }

    public class IBeamDcDeflector
    {
        public IDeflectorAlignments Alignments { get; } = new IDeflectorAlignments();
        public CoordinateFloat RawShift { get; set; } = new CoordinateFloatClass();
    }

    public class IGunDcDeflector
    {
        public IDeflectorAlignments Alignments { get; } = new IDeflectorAlignments();
    }

    public class IImageDcDeflector
    {
        public IImageDcDeflectorAlignments Alignments { get; } = new IImageDcDeflectorAlignments();
        public CoordinateFloat RawShift { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat Tilt { get; set; } = new CoordinateFloatClass();
    }

    public class IBeamAcDeflector
    {
        public IAcDeflectorAlignments Alignments { get; } = new IAcDeflectorAlignments();
    }

    public class ICondenserDcDeflector
    {
        public ICondenserDcDeflectorAlignments Alignments { get; } = new ICondenserDcDeflectorAlignments();
    }

    public class IStigmator
    {
        public CoordinateFloat InputValue { get; set; } = new CoordinateFloatClass();
    }

    public class IDistortionCorrectionAlignments
    {
        public CoordinateFloat Distortion { get; set; } = new CoordinateFloatClass();
        public CoordinateFloat DistortionCorrection { get; set; } = new CoordinateFloatClass();
        public object DistortionCorrectionCollection { get; set; } = new object[0];
        public TransformationMatrix2D StigToStig { get; set; } = new TransformationMatrix2DClass();
    }

    public class IOpticsAlignments
    {
        public double CondenserCalibration { get; set; } = 1.0;
        public IDistortionCorrectionAlignments DistortionCorrection { get; } = new IDistortionCorrectionAlignments();
        public ITransformationMatrix2D ImageShiftToBeamShiftConversionMatrix { get; set; } = new TransformationMatrix2DClass();
        public double IntensityList { get; set; }
        public double IntensityPreset { get; set; }
        public string LastFile { get; private set; }
        public void SaveToFile(string fileName) { System.IO.File.WriteAllText(fileName, "alignments"); LastFile = fileName; }
        public void LoadFromFile(string fileName) { if (!System.IO.File.Exists(fileName)) throw new System.IO.FileNotFoundException(fileName); LastFile = fileName; }
        public void SaveToRegistry() { }
    }

    public class IStemFocus
    {
        private double intensityFocus, intensityDefocus, objectiveFocus, objectiveDefocus;
        public double GetIntensityFocus() => intensityFocus;
        public void SetIntensityFocus(double value) => intensityFocus = value;
        public double GetIntensityDefocus() => intensityDefocus;
        public void SetIntensityDefocus(double value) => intensityDefocus = value;
        public double GetObjectiveFocus() => objectiveFocus;
        public void SetObjectiveFocus(double value) => objectiveFocus = value;
        public double GetObjectiveDefocus() => objectiveDefocus;
        public void SetObjectiveDefocus(double value) => objectiveDefocus = value;
    }

    /// <summary>The optics: focus, intensity, spot size, deflectors, lenses, magnification and camera length.</summary>
    public class IOptics2 : IOptics2Events_Event
    {
        public event MagnificationChangedHandler MagnificationChanged;
        public event FieldOfViewChangedHandler FullScanFieldOfViewChanged;

        /// <summary>Aberration-free image beam shift: calibrated on this instrument, off until switched on.</summary>
        public bool AberrationFreeImageBeamShiftCalibrated { get; set; } = true;
        public bool AberrationFreeImageBeamShiftEnabled { get; set; }

        public IOptics2()
        {
            foreach (var objectiveMode in new[] { enObjectiveMode.Tem, enObjectiveMode.LowMagMode })
            {
                var series = objectiveMode == enObjectiveMode.Tem ? new[] { 1000.0, 5000, 10000, 50000, 100000, 500000 } : new[] { 50.0, 100, 500 };
                foreach (var value in series)
                    magnifications.Add(new IMagnification
                    {
                        DisplayValue = value, NominalValue = value, ObjectiveMode = objectiveMode,
                        MagnificationSubMode = objectiveMode == enObjectiveMode.Tem ? enMagnificationSubMode.enMagnificationSubMode_TemNormal : enMagnificationSubMode.enMagnificationSubMode_LowMag
                    });
                foreach (var value in new[] { 0.1, 0.5, 1.0, 2.0 })
                    cameraLengths.Add(new ICameraLength { DisplayValue = value, NominalValue = value, ObjectiveMode = objectiveMode });
            }
            magnification = magnifications[2];
            cameraLength = cameraLengths[2];
        }

        private readonly List<IMagnification> magnifications = new List<IMagnification>();
        private readonly List<ICameraLength> cameraLengths = new List<ICameraLength>();
        private IMagnification magnification;
        private ICameraLength cameraLength;
        private CoordinateFloat fullScanFieldOfView = new CoordinateFloatClass { x = 1e-6, y = 1e-6 };

        public double Focus { get; set; }
        public double Defocus { get; set; }
        public double Intensity { get; set; } = 0.5;
        public int SpotSizeIndex { get; set; } = 3;
        public int MinSpotSizeIndex { get; set; } = 1;
        public int MaxSpotSizeIndex { get; set; } = 11;
        public double IlluminatedAreaDiameter { get; set; } = 1e-6;
        public double MinimumIlluminatedAreaDiameterForParallelBeam { get; set; } = 1e-8;
        public double MaximumIlluminatedAreaDiameterForParallelBeam { get; set; } = 1e-4;
        public double ProbeConvergenceSemiAngle { get; set; } = 0.01;
        public RangeFloat ProbeConvergenceSemiAngleRange { get; set; } = new RangeFloatClass { begin = 0, end = 0.05f };
        public double IntensityForMinimalProbe { get; set; } = 0.3;
        public CoordinateFloat NominalFullScanFieldOfView { get; set; } = new CoordinateFloatClass { x = 1e-6, y = 1e-6 };
        public CoordinateFloat RawImageBeamShift { get; set; } = new CoordinateFloatClass();
        public IOpticsAlignments Alignments { get; } = new IOpticsAlignments();
        public IStemFocus StemFocus { get; } = new IStemFocus();

        public Dictionary<enDeflector, object> Deflectors { get; } = new Dictionary<enDeflector, object>
        {
            [enDeflector.Beam] = new IBeamDcDeflector(),
            [enDeflector.Gun] = new IGunDcDeflector(),
            [enDeflector.DC_Image] = new IImageDcDeflector(),
            [enDeflector.enDeflector_ImageDcAlignment] = new IImageDcDeflector(),
            [enDeflector.enumBeamDeflectorAC] = new IBeamAcDeflector(),
            [enDeflector.enumCondenserDeflectorDC] = new ICondenserDcDeflector(),
        };

        public Dictionary<enLens, ILens> Lenses { get; } = new Dictionary<enLens, ILens>
        {
            [enLens.TwoCondenserLens] = new IC2Lens { OutputValue = 0.4 },
            [enLens.ThreeCondenserLens] = new IC3Lens { OutputValue = 0.5 },
            [enLens.MiniCondenserLens] = new IMiniCondenserLens(),
            [enLens.Objective] = new IObjectiveLens { OutputValue = 0.9 },
        };

        public Dictionary<enStigmator, IStigmator> Stigmators { get; } = Enum.GetValues(typeof(enStigmator)).Cast<enStigmator>().ToDictionary(s => s, s => new IStigmator());

        public IMagnification GetMagnification() => magnification;
        public void SetMagnification(IMagnification value)
        {
            magnification = magnifications.First(m => m.DisplayValue == value.DisplayValue && m.ObjectiveMode == value.ObjectiveMode);
            MagnificationChanged?.Invoke(magnification);
        }
        public IEnumerable GetMagnifications(IColumnMode2 mode) => magnifications.Where(m => m.ObjectiveMode == mode.ObjectiveMode).ToArray();
        public ICameraLength GetCameraLength() => cameraLength;
        public void SetCameraLength(ICameraLength value) => cameraLength = cameraLengths.First(c => c.DisplayValue == value.DisplayValue && c.ObjectiveMode == value.ObjectiveMode);
        public IEnumerable GetCameraLengths(IColumnMode2 mode) => cameraLengths.Where(c => c.ObjectiveMode == mode.ObjectiveMode).ToArray();

        public CoordinateFloat GetFullScanFieldOfView() => new CoordinateFloatClass { x = fullScanFieldOfView.x, y = fullScanFieldOfView.y };
        public void SetFullScanFieldOfView(CoordinateFloat value)
        {
            fullScanFieldOfView = new CoordinateFloatClass { x = value.x, y = value.y };
            FullScanFieldOfViewChanged?.Invoke(GetFullScanFieldOfView());
        }

        public void GetFullScanFieldOfViewRange(IColumnMode2 mode, out CoordinateFloat min, out CoordinateFloat max, out bool requestFulfilled)
        {
            min = new CoordinateFloatClass { x = 1e-8, y = 1e-8 };
            max = new CoordinateFloatClass { x = 1e-3, y = 1e-3 };
            requestFulfilled = true;
        }
    }
}
