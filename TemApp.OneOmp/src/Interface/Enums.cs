// The OMP interface layer: value types the instrument code uses.
namespace Rendario.Applications.Common.Omp.Interface
{
    public enum AirlockTMPState
    {
        /// <summary>
        /// Null is value 0 and so the default of an uninitialized AirlockTMPState field.
        /// </summary>
        Null,
        Off,
        Up,
        Running,
        Unknown,
    }

    public enum ApertureMechanismId
    {
        Am1,
        Am2,
        Am3,
        Am4,
        Am5,
        Am6,
        Condenser1,
        Condenser3,
        CondenserMini,
        Objective,
        SelectedArea,
    }

    /// <summary>The server's aperture mechanism states; Moving is the server's moving state, Switching an aperture change in progress.</summary>
    public enum ApertureMechanismState
    {
        /// <summary>
        /// Unknown is 0, the default. Moving is not a new state: it has the same value as
        /// eApertureMoving (5), while Switching is a value of its own (8).
        /// </summary>
        eApertureUnknown,
        eApertureFaulted,
        eApertureInCoarsePosition,
        eApertureInFinePosition,
        eApertureInManualMode,
        eApertureMoving,
        eApertureOut,
        eApertureApertureRemovalInProgress,
        Switching,
        /// <summary>
        /// For aliased values, Enum.ToString may return either name, so compare values, not
        /// strings.
        /// </summary>
        Moving = eApertureMoving,
    }

    public enum ApertureMechanismType
    {
        Condenser,
        C2Aperture,
        objective,
        SwitchingSelectedAreaDiffraction,
    }

    public enum ApertureType
    {
        ApertureTypePosition,
        ApertureTypeSelArea,
        ApertureTypeDetectorInner,
        ApertureTypeDetectorOuter,
        ApertureTypeDetectorDF4,
        ApertureTypeDetectorSdd,
    }

    public enum BioQuantumCameraDetectorType
    {
        /// <summary>
        /// Unknown, as value 0, is what an unset field holds.
        /// </summary>
        Unknown,
        K2,
        K3,
        Direct,
        Indirect,
    }

    public enum BufferCycleState
    {
        Ready,
        Running,
        Finalising,
        Locked,
        Cancelled,
    }

    public enum CameraAcquisitionState
    {
        Unknown,
        Idle,
        Acquiring,
        NotAcquiring,
    }

    public enum CameraLocation
    {
        Normal,
        BottomMount,
        LocalDetectorChamber,
    }

    public enum CameraReadoutArea
    {
        FullSensor,
        QuarterSensor,
        EighthSensor,
    }

    public enum CmosProtectorState
    {
        Open,
        Opening,
        Closing,
        MechanicalClosed,
    }

    public enum CompuStagePiezoConfiguration
    {
        NotPresent,
        CompustageAboveEucentricXy,
        CompuStageBelowEucentricXy,
        CompuStageSymmetrical,
    }

    /// <summary>The server's lens system 1 is the two-condenser Lens123 system, lens system 2 the three-condenser C1C2C3 one.</summary>
    public enum CondenserLensSystem
    {
        /// <summary>
        /// Cls1 and Cls2 alias 0 and 1. An implicit value continues from the member before it, so
        /// OneCondenserLens = Cls2 + 1 = 2 and TwoCondenserLens = 3; these do not overlap the
        /// aliases.
        /// </summary>
        Lens123,
        C1C2C3,
        Cls1 = Lens123,
        Cls2 = C1C2C3,
        OneCondenserLens,
        TwoCondenserLens,
    }

    public enum CondenserMode
    {
        Parallel,
        Spot,
        OneLens,
        TwoLens,
    }

    public enum CondenserSubMode
    {
        C3Active,
        C2Active,
    }

    public enum ConditioningState
    {
        Off,
        On,
    }

    /// <summary>
    /// Image correction. The names the camera families use for the same correction stand for one value:
    /// no correction; dark subtraction; dark and gain (flat field), which is the full correction the
    /// server applies on its own (INTERNAL).
    /// </summary>
    public enum CorrectionMode
    {
        /// <summary>
        /// Distinct values run None 0 through Incomplete 5. Both (3) is its own value and not equal
        /// to DarkAndGain (2), even though Full, INTERNAL and CorrectionFlatField all equal 2.
        /// </summary>
        None,
        Dark,
        DarkAndGain,
        Both,
        ColumnByColumn,
        Incomplete,
        NoCorrection = None,
        CorrectionNone = None,
        CorrectionDarkImageSubtraction = Dark,
        Full = DarkAndGain,
        INTERNAL = DarkAndGain,
        CorrectionFlatField = DarkAndGain,
    }

    public enum DetectorType
    {
        Stem,
        CAMERA,
        EnergyDispersive,
    }

    public enum DewarId
    {
        Unknown,
        Column_Single,
        Camera_Primary,
        Column_DualTop,
        Camera_Secondary,
    }

    public enum DoseFractionationOutputFormat
    {
        /// <summary>
        /// None is 0, so an unset field means no output format.
        /// </summary>
        None,
        Individual,
        Summed,
        DoseFractionationOutputFormatMRCPacked,
        DoseFractionationOutputFormatMRCUnpacked,
        DoseFractionationOutputFormatSTDSSummedCorrected,
    }

    public enum DetectorInsertionState
    {
        Retracted,
        Moving,
        Inserted,
        Engaged,
        Faulted,
    }

    public enum EnergyFilterProperty
    {
        DriftTubeVoltage,
    }

    public enum EnergyFilterStatus
    {
        IsAvailable,
        IsNotAvailable,
    }

    public enum EnergyFilterType
    {
        NoEnergyFilter,
        Selectris,
        SelectrisX,
        Gif,
        Unknown,
    }

    public enum ExposureMode
    {
        Manual,
        PreExposureTime,
        PreExposurePauseTime,
    }

    public enum FalconEcCameraDetectorType
    {
        /// <summary>
        /// Undefined is 0; FALCON4 is 2, and its alias shares that value.
        /// </summary>
        Undefined,
        FALCON3,
        FALCON4,
        // The type providers answer FALCON4; the detector's checks name Falcon4: one type.
        Falcon4 = FALCON4,
    }

    public enum FegFlashingType
    {
        None,
    }

    public enum FegType
    {
        Schottky,
        Cold,
    }

    public enum FluCamModelType
    {
        FluCamStandard,
        FluCamHighResolution,
        Os25_1,
        Os25_2,
    }

    public enum FlucamCorrectionMode
    {
        NoCorrection,
        BiasCorrection,
        GainCorrection,
        BiasGainCorrection,
    }

    public enum GaugeState
    {
        Off,
        On,
        Initializing,
        NoReading,
        TooHigh,
    }

    public enum Holder
    {
        Single,
        DoubleTilt,
        HighLowTension,
        Quad,
        Cartridge,
        AutoLoader,
    }

    public enum HolderAxisMovement
    {
        Stopped,
        Moving,
        Open,
        Closed,
        Idle,
    }

    public enum HolderAxisType
    {
        SingleTilt,
        DoubleTilt,
        Rotation,
        Plate,
    }

    /// <summary>
    /// TEM is 0, so an unset mode reads as TEM.
    /// </summary>
    public enum InstrumentMode
    {
        TEM,
        STEM,
    }

    public enum MagnificationSeries
    {
        Tem,
        Eftem,
    }

    public enum MicroscopeType
    {
        MicroscopeF20,
        MicroscopeF30,
        MicroscopeF50,
        AppSuiteTALOS,
    }

    public enum ObjectiveLensMode
    {
        Normal,
        LowMag,
        MicroProbe,
        Mag2Mode,
        AdvancedHigher,
    }

    public enum ObjectiveLensType
    {
        Cla,
        Losb25,
        Losb27,
        Losb32,
        Losv12,
        Losv18,
        Losv24,
        StdIsometric,
        StdNonisometric,
        User,
    }

    public enum OpticalMode
    {
        Tem,
        Stem,
        LOWMAG,
        SA,
        Diffraction,
    }

    public enum OpticalSubMode
    {
        TemNormalMag,
        Stem,
        HIGHRES,
        LOWRES,
        DIFFR,
    }

    public enum ProjectionMode
    {
        Imaging,
        Diffraction,
    }

    public enum RefrigerantLevels
    {
        Level_Column,
        Level_Camera_Primary,
        Level_Camera_Secondary,
    }

    public enum ScreenPosition
    {
        Lowered,
        Raised,
    }

    public enum SetupVerResult
    {
        Unchanged,
        Warning,
    }

    /// <summary>
    /// Bits8 and Bits16 share values 0 and 1 with the long names, so either name can be used
    /// interchangeably.
    /// </summary>
    public enum StemDetectorBitDepth
    {
        StemDetectorBitDepth8Bit,
        StemDetectorBitDepth16Bit,
        Bits8 = StemDetectorBitDepth8Bit,
        Bits16 = StemDetectorBitDepth16Bit,
    }

    public enum TripInterval
    {
        Manual,
        Hour,
        Day,
        Week,
        Off,
    }

    public enum VacuumStatus
    {
        Unavailable,
        Off,
        On,
    }

    public enum ValveState
    {
        /// <summary>
        /// Close is 0, the default; CloseByUser is a separate value (2), so a check for Close does
        /// not match it.
        /// </summary>
        Close,
        Open,
        CloseByUser,
    }

    public enum AutoloaderCassetteSlotState
    {
        Unknown,
        Absent,
        Present,
        Inactive,
    }

    public enum AutoloaderState
    {
        Lockedout,
        ReadyForOperation,
        ReadyForUnload,
        Error,
        Cycling,
    }

    [System.Flags]
    public enum StageAxisMask
    {
        None = 0,
        X = 1,
        Y = 2,
        Z = 4,
        A = 8,
        B = 16,
        XY = X | Y,
        XZ = X | Z,
        YZ = Y | Z,
        XYZ = X | Y | Z,
        AB = A | B,
        XYA = X | Y | A,
        XZA = X | Z | A,
        YZA = Y | Z | A,
        XYZA = X | Y | Z | A,
        /// <summary>
        /// These long names repeat the single-axis bits and add no new values.
        /// </summary>
        XAxis = X,
        YAxis = Y,
        ZAxis = Z,
        Alpha = A,
        Beta = B,
    }
}

namespace Rendario.Applications.Common.Omp.Interface.Interface
{
    public enum ServerTaskState
    {
        /// <summary>
        /// Values run Idle 0, Ready 1, Running 2, Aborting 3.
        /// </summary>
        ServerTaskStateIdle,
        ServerTaskStateReady,
        ServerTaskStateRunning,
        ServerTaskStateAborting,
        // An idle server task (ServerTaskStateReady) is ready and has finished: a continuous acquisition starts only then.
        Ready = ServerTaskStateReady,
        Finished = ServerTaskStateReady,
    }

}
