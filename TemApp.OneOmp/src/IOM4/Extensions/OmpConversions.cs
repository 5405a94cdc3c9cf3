/*
 * Translates between the server's optics, gun, monochromator, vibration isolation, fluorescent
 * screen and energy filter enums and the OMP types, as extension methods chained on the values.
 * Most conversions test one value against one member or a short switch, so members that are not
 * named fall to a fixed default. ToOmpProbeMode, ToIomProbeMode and ToOmpObjectiveLensMode throw
 * ArgumentOutOfRangeException instead. ToOmpColumnMode builds a new ColumnMode from the
 * single-field conversions, and UpdateIomColumnMode writes one back into the server object in
 * place. Several mappings drop values, so a round trip need not return the value it started from.
 */
using System;
using System.Collections.Generic;
using IomOpticsRCW;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.Types;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Rendario.SharedObjects;
using TemApp.OneOmp.Generic.Pillar;
using ColumnMode = Rendario.SharedObjects.ColumnMode;
using EnergyFilterMode = Rendario.Applications.Common.Types.EnergyFilterMode;
using IlluminationMode = Rendario.SharedObjects.IlluminationMode;
using ProbeMode = Rendario.SharedObjects.ProbeMode;
using ProjectorMode = Rendario.SharedObjects.ProjectorMode;

namespace TemApp.OneOmp.IOM4.Extensions
{
    /// <summary>
    /// Conversions between the server's optics, gun, screen and vibration isolation values and the OMP ones.
    /// </summary>
    public static class OmpConversions
    {
        /// <summary>
        /// Any operating mode other than Stem reads as TEM.
        /// </summary>
        public static InstrumentMode ToOmpInstrumentMode(this enColumnOperatingMode mode)
            => mode == enColumnOperatingMode.enColumnOperatingMode_Stem ? InstrumentMode.STEM : InstrumentMode.TEM;

        /// <summary>
        /// Only Diffraction is tested, so the server's Stem projector mode comes back as
        /// ImagingMode; ToOmpColumnMode uses this for its ProjectorMode field.
        /// </summary>
        public static ProjectorMode ToOmpProjectorMode(this enProjectorMode mode)
            => mode == enProjectorMode.enProjectorMode_Diffraction ? ProjectorMode.DiffractionMode : ProjectorMode.ImagingMode;

        public static ProjectionMode ToOmpProjectionMode(this enProjectorMode mode)
            => mode == enProjectorMode.enProjectorMode_Diffraction ? ProjectionMode.Diffraction : ProjectionMode.Imaging;

        /// <summary>
        /// There is no STEM result in this direction: every ProjectionMode other than Diffraction
        /// becomes Imaging.
        /// </summary>
        public static enProjectorMode ToIomProjectorMode(this ProjectionMode mode)
            => mode == ProjectionMode.Diffraction ? enProjectorMode.enProjectorMode_Diffraction : enProjectorMode.enProjectorMode_Imaging;

        /// <summary>
        /// Probe modes map one to one with ToIomProbeMode below, and an unlisted value throws
        /// instead of falling to a default.
        /// </summary>
        public static ProbeMode ToOmpProbeMode(this enProbeMode mode)
        {
            switch (mode)
            {
                case enProbeMode.enProbeMode_Tem: return ProbeMode.Parallel;
                case enProbeMode.enProbeMode_Stem: return ProbeMode.Convergent;
                case enProbeMode.enWelterenProbe: return ProbeMode.Nano;
                default: throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        public static enProbeMode ToIomProbeMode(this ProbeMode mode)
        {
            switch (mode)
            {
                case ProbeMode.Parallel: return enProbeMode.enProbeMode_Tem;
                case ProbeMode.Convergent: return enProbeMode.enProbeMode_Stem;
                case ProbeMode.Nano: return enProbeMode.enWelterenProbe;
                default: throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        /// <summary>
        /// Unlike ToIomObjectiveMode, which sends any other value to Tem, this direction throws for
        /// an objective mode outside the three listed, and so does ToOmpColumnMode, which calls it.
        /// </summary>
        public static ObjectiveLensMode ToOmpObjectiveLensMode(this enObjectiveMode mode)
        {
            switch (mode)
            {
                case enObjectiveMode.Tem: return ObjectiveLensMode.Normal;
                case enObjectiveMode.LowMagMode: return ObjectiveLensMode.LowMag;
                case enObjectiveMode.Mag2: return ObjectiveLensMode.Mag2Mode;
                default: throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }

        public static enObjectiveMode ToIomObjectiveMode(this ObjectiveLensMode mode)
        {
            switch (mode)
            {
                case ObjectiveLensMode.LowMag: return enObjectiveMode.LowMagMode;
                case ObjectiveLensMode.Mag2Mode: return enObjectiveMode.Mag2;
                default: return enObjectiveMode.Tem;
            }
        }

        /// <summary>The optical mode of an objective mode in a projector mode: STEM, or TEM imaging/diffraction.</summary>
        public static OpticalMode ToOmpOpticalMode(this enObjectiveMode objectiveMode, enProjectorMode projectorMode)
            => projectorMode == enProjectorMode.enProjectorMode_Stem ? OpticalMode.Stem : OpticalMode.Tem;

        /// <summary>
        /// Only the Stem sub mode is told apart; every other magnification sub mode reads as
        /// TemNormalMag, which ToOmpMagnification passes on.
        /// </summary>
        public static OpticalSubMode ToOmpOpticalSubMode(this enMagnificationSubMode mode)
            => mode == enMagnificationSubMode.enMagnificationSubMode_Stem ? OpticalSubMode.Stem : OpticalSubMode.TemNormalMag;

        /// <summary>
        /// EftemOn is the only server value that gives the Eftem series.
        /// </summary>
        public static MagnificationSeries ToOmpMagnificationSeries(this enEftemMode mode)
            => mode == enEftemMode.enEftemOn ? MagnificationSeries.Eftem : MagnificationSeries.Tem;

        public static enEftemMode ToIomEftemMode(this MagnificationSeries series)
            => series == MagnificationSeries.Eftem ? enEftemMode.enEftemOn : enEftemMode.enEftemOff;

        /// <summary>The OMP view of a column mode.</summary>
        public static ColumnMode ToOmpColumnMode(this IColumnMode2 mode) => new ColumnMode
        {
            InstrumentMode = mode.ColumnOperatingMode.ToOmpInstrumentMode(),
            ProjectorMode = mode.ProjectorMode.ToOmpProjectorMode(),
            ProbeMode = mode.ProbeMode.ToOmpProbeMode(),
            ObjectiveLensMode = mode.ObjectiveMode.ToOmpObjectiveLensMode(),
            Eftem = mode.EftemMode == enEftemMode.enEftemOn,
        };

        /// <summary>
        /// Gives the same result as ToOmpColumnMode under another name.
        /// </summary>
        public static ColumnMode ToColumnMode(this IColumnMode2 mode) => mode.ToOmpColumnMode();

        /// <summary>Writes the OMP column mode into the server's mode; the fields it does not hold stay.</summary>
        public static IColumnMode2 UpdateIomColumnMode(this IColumnMode2 mode, ColumnMode columnMode)
        {
            // A null column mode leaves the server mode untouched and returns it, which lets the
            // Optics overload pass a null Optics straight through.
            if (columnMode == null) return mode;
            // Each field is set on the given server object itself, and that same object is
            // returned so calls can be chained.
            mode.ColumnOperatingMode = columnMode.InstrumentMode == InstrumentMode.STEM ? enColumnOperatingMode.enColumnOperatingMode_Stem : enColumnOperatingMode.enColumnOperatingMode_Tem;
            // STEM takes precedence over the projector field. InstrumentMode STEM with
            // DiffractionMode gives enProjectorMode_Stem, TEM with DiffractionMode gives
            // Diffraction, and TEM with any other projector mode gives Imaging.
            mode.ProjectorMode = columnMode.InstrumentMode == InstrumentMode.STEM
                ? enProjectorMode.enProjectorMode_Stem
                : columnMode.ProjectorMode == ProjectorMode.DiffractionMode ? enProjectorMode.enProjectorMode_Diffraction : enProjectorMode.enProjectorMode_Imaging;
            // ToIomProbeMode throws for a ProbeMode outside its three cases, and by then the
            // operating and projector modes above have already been written.
            mode.ProbeMode = columnMode.ProbeMode.ToIomProbeMode();
            mode.ObjectiveMode = columnMode.ObjectiveLensMode.ToIomObjectiveMode();
            mode.EftemMode = columnMode.Eftem ? enEftemMode.enEftemOn : enEftemMode.enEftemOff;
            return mode;
        }

        /// <summary>
        /// Takes the column mode of the optics, or null when the optics is null, in which case the
        /// mode is returned unchanged.
        /// </summary>
        public static IColumnMode2 UpdateIomColumnMode(this IColumnMode2 mode, Optics optics) => mode.UpdateIomColumnMode(optics?.ColumnMode);

        /// <summary>
        /// Parallel results when either the illumination mode is Parallel or the free sub mode is
        /// Image. For example, enAlpha with Image still reads as Parallel, and only a non-Parallel
        /// mode with a non-Image sub mode reads as Probe.
        /// </summary>
        public static IlluminationMode ToOmpIlluminationMode(this enIlluminationMode_e mode, enIlluminationFreeSubMode freeSubMode)
            => mode == enIlluminationMode_e.Parallel || freeSubMode == enIlluminationFreeSubMode.Image ? IlluminationMode.Parallel : IlluminationMode.Probe;

        /// <summary>
        /// Returns all three server fields as a tuple for the caller to write: Parallel gives
        /// Parallel, enSPA and Image, and Probe gives enAlpha, enSP and enFM.
        /// </summary>
        public static (enIlluminationMode_e, enIlluminationProbeSubMode, enIlluminationFreeSubMode) ToIomIlluminationMode(this IlluminationMode mode)
            => mode == IlluminationMode.Parallel
                ? (enIlluminationMode_e.Parallel, enIlluminationProbeSubMode.enSPA, enIlluminationFreeSubMode.Image)
                : (enIlluminationMode_e.enAlpha, enIlluminationProbeSubMode.enSP, enIlluminationFreeSubMode.enFM);

        /// <summary>
        /// Only the Image free sub mode counts as Parallel; every other sub mode reads as Spot.
        /// </summary>
        public static CondenserMode ToOmpCondenserMode(this enIlluminationFreeSubMode mode)
            => mode == enIlluminationFreeSubMode.Image ? CondenserMode.Parallel : CondenserMode.Spot;

        /// <summary>The server's illumination fields for a condenser mode; the probe sub mode of the current mode stays.</summary>
        public static (enIlluminationMode_e, enIlluminationProbeSubMode, enIlluminationFreeSubMode) ToIomCondenserMode(this CondenserMode mode, IColumnMode2 current)
            => mode == CondenserMode.Parallel
                ? (enIlluminationMode_e.Parallel, current.IlluminationProbeSubMode, enIlluminationFreeSubMode.Image)
                : (enIlluminationMode_e.enBeamSpotsize, current.IlluminationProbeSubMode, enIlluminationFreeSubMode.enFM);

        /// <summary>
        /// Only the c1c2c3 calculation sub mode reads as C3Active; every other free sub mode reads
        /// as C2Active.
        /// </summary>
        public static CondenserSubMode ToOmpCondenserSubMode(this enIlluminationFreeSubMode mode)
            => mode == enIlluminationFreeSubMode.enc1c2c3Calc ? CondenserSubMode.C3Active : CondenserSubMode.C2Active;

        /// <summary>
        /// C3Active sets all three fields to their c1c2c3 calculation values. C2Active picks
        /// enAlpha in STEM and enBeamSpotsize otherwise, with enSPA and enFM for the two sub modes.
        /// </summary>
        public static (enIlluminationMode_e, enIlluminationProbeSubMode, enIlluminationFreeSubMode) ToIomCondenserSubMode(this CondenserSubMode mode, enColumnOperatingMode operatingMode)
            => mode == CondenserSubMode.C3Active
                ? (enIlluminationMode_e.enIllum_c1c2c3CalcMode, enIlluminationProbeSubMode.enc1c2c3Calc, enIlluminationFreeSubMode.enc1c2c3Calc)
                : (operatingMode == enColumnOperatingMode.enColumnOperatingMode_Stem ? enIlluminationMode_e.enAlpha : enIlluminationMode_e.enBeamSpotsize, enIlluminationProbeSubMode.enSPA, enIlluminationFreeSubMode.enFM);

        /// <summary>
        /// enSP reads as Probe and every other probe sub mode reads as Free. The reverse sends Free
        /// to enSPA, so a Free that came from some other sub mode returns as enSPA.
        /// </summary>
        public static C2CrossoverMode ToOmpC2CrossoverMode(this enIlluminationProbeSubMode mode)
            => mode == enIlluminationProbeSubMode.enSP ? C2CrossoverMode.Probe : C2CrossoverMode.Free;

        public static enIlluminationProbeSubMode ToIomIlluminationProbeSubMode(this C2CrossoverMode mode)
            => mode == C2CrossoverMode.Probe ? enIlluminationProbeSubMode.enSP : enIlluminationProbeSubMode.enSPA;

        /// <summary>
        /// Strategies other than the two named, including the server's Default, read as
        /// StemFocusMechanism.Default.
        /// </summary>
        public static StemFocusMechanism ToOmpStemFocusMechanism(this enStemFocusStrategy strategy)
        {
            switch (strategy)
            {
                case enStemFocusStrategy.StemIntensity: return StemFocusMechanism.Intensity;
                case enStemFocusStrategy.BeamSetupStrategy: return StemFocusMechanism.BeamSetup;
                default: return StemFocusMechanism.Default;
            }
        }

        /// <summary>The server's focus strategy for a mechanism; Default keeps the given current strategy when there is one.</summary>
        public static enStemFocusStrategy ToIomStemFocusStrategy(this StemFocusMechanism mechanism, enStemFocusStrategy? current)
        {
            switch (mechanism)
            {
                case StemFocusMechanism.Intensity: return enStemFocusStrategy.StemIntensity;
                case StemFocusMechanism.BeamSetup: return enStemFocusStrategy.BeamSetupStrategy;
                // Objective has no server strategy of its own and maps to the server's Default,
                // which reads back through ToOmpStemFocusMechanism as Default rather than
                // Objective.
                case StemFocusMechanism.Objective: return enStemFocusStrategy.Default;
                // Default and any other mechanism keep the current strategy; when current is null,
                // the server's Default is used.
                default: return current ?? enStemFocusStrategy.Default;
            }
        }

        /// <summary>
        /// This is an iterator, so the switch runs only when the sequence is enumerated. Each
        /// enumeration yields exactly one property, and any Lenses value other than the three named
        /// asks for all lenses.
        /// </summary>
        public static IEnumerable<enNormalizationProperty> ToIomNormalizationProperties(this Lenses lenses)
        {
            switch (lenses)
            {
                case Lenses.Condenser: yield return enNormalizationProperty.enNormalizationCondenser; break;
                case Lenses.Objective: yield return enNormalizationProperty.enNormalizationObjective; break;
                case Lenses.Projector: yield return enNormalizationProperty.enNormalizationProjector; break;
                default: yield return enNormalizationProperty.enNormalizationAll; break;
            }
        }

        /// <summary>
        /// The server object also goes to the constructor. The objective lens mode comes from the
        /// caller, not from the server object. The initializer assigns the nominal value, display
        /// value and sub mode after the constructor has run.
        /// </summary>
        public static Magnification ToOmpMagnification(this IomOpticsRCW.IMagnification magnification, ObjectiveLensMode objectiveLensMode) => new Magnification(magnification)
        {
            ObjectiveLensMode = objectiveLensMode,
            NominalMagnification = magnification.NominalValue,
            DisplayValue = magnification.DisplayValue,
            OpticalSubMode = magnification.MagnificationSubMode.ToOmpOpticalSubMode(),
        };

        /// <summary>
        /// Follows the same pattern as ToOmpMagnification, without a sub mode.
        /// </summary>
        public static CameraLength ToOmpCameraLength(this IomOpticsRCW.ICameraLength cameraLength, ObjectiveLensMode objectiveLensMode) => new CameraLength(cameraLength)
        {
            ObjectiveLensMode = objectiveLensMode,
            NominalCameraLength = cameraLength.NominalValue,
            DisplayValue = cameraLength.DisplayValue,
        };


        /// <summary>
        /// States other than On, Disabled and Busy read as Off.
        /// </summary>
        public static HighVoltageState ToOmpHighVoltageState(this IomGunRCW.enHighVoltageState state)
        {
            switch (state)
            {
                case IomGunRCW.enHighVoltageState.enHighVoltageState_On: return HighVoltageState.On;
                case IomGunRCW.enHighVoltageState.enHighVoltageState_Disabled: return HighVoltageState.Disabled;
                case IomGunRCW.enHighVoltageState.enHighVoltageState_Busy: return HighVoltageState.Busy;
                default: return HighVoltageState.Off;
            }
        }

        /// <summary>
        /// Any source type other than field emission reads as Thermionic.
        /// </summary>
        public static SourceType ToOmpSourceType(this IomGunRCW.enSourceType type)
            => type == IomGunRCW.enSourceType.enSourceType_FieldEmission ? SourceType.FieldEmission : SourceType.Thermionic;

        /// <summary>
        /// States other than On and Off read as Unknown, and ToOmpIvisState below follows the same
        /// rule.
        /// </summary>
        public static MonochromatorState ToOmpMonochromatorState(this IomMonochromatorRCW.enMonochromatorState state)
        {
            switch (state)
            {
                case IomMonochromatorRCW.enMonochromatorState.enMonochromatorState_On: return MonochromatorState.On;
                case IomMonochromatorRCW.enMonochromatorState.enMonochromatorState_Off: return MonochromatorState.Off;
                default: return MonochromatorState.Unknown;
            }
        }

        public static IvisState ToOmpIvisState(this IomIVISRCW.enIVISState state)
        {
            switch (state)
            {
                case IomIVISRCW.enIVISState.enIVISState_On: return IvisState.On;
                case IomIVISRCW.enIVISState.enIVISState_Off: return IvisState.Off;
                default: return IvisState.Unknown;
            }
        }

        /// <summary>
        /// Inserted reads as Lowered and every other state reads as Raised, whereas the
        /// small-screen version below reports states that are neither inserted nor retracted as
        /// Unknown.
        /// </summary>
        public static ScreenPosition ToOmpScreenPosition(this IomFluscreenRCW.enScreenInsertionState_e state)
            => state == IomFluscreenRCW.enScreenInsertionState_e.enScreenInsertionState_Inserted ? ScreenPosition.Lowered : ScreenPosition.Raised;

        public static SmallScreenPosition ToOmpSmallScreenPosition(this IomFluscreenRCW.enScreenInsertionState_e state)
        {
            switch (state)
            {
                case IomFluscreenRCW.enScreenInsertionState_e.enScreenInsertionState_Inserted: return SmallScreenPosition.Lowered;
                case IomFluscreenRCW.enScreenInsertionState_e.enScreenInsertionState_Retracted: return SmallScreenPosition.Raised;
                default: return SmallScreenPosition.Unknown;
            }
        }

        /// <summary>
        /// Modes other than Imaging and Spectroscopy read as Off, and ToIomEnergyFilterMode sends
        /// any other OMP mode to the server's Off, so both directions fall back to Off.
        /// </summary>
        public static EnergyFilterMode ToOmpEnergyFilterMode(this IomEnergyFilterRCW.EnergyFilterMode mode)
        {
            switch (mode)
            {
                case IomEnergyFilterRCW.EnergyFilterMode.EnergyFilterMode_Imaging: return EnergyFilterMode.Imaging;
                case IomEnergyFilterRCW.EnergyFilterMode.EnergyFilterMode_Spectroscopy: return EnergyFilterMode.Spectroscopy;
                default: return EnergyFilterMode.Off;
            }
        }

        public static IomEnergyFilterRCW.EnergyFilterMode ToIomEnergyFilterMode(this EnergyFilterMode mode)
        {
            switch (mode)
            {
                case EnergyFilterMode.Imaging: return IomEnergyFilterRCW.EnergyFilterMode.EnergyFilterMode_Imaging;
                case EnergyFilterMode.Spectroscopy: return IomEnergyFilterRCW.EnergyFilterMode.EnergyFilterMode_Spectroscopy;
                default: return IomEnergyFilterRCW.EnergyFilterMode.EnergyFilterMode_Off;
            }
        }

        /// <summary>
        /// The new object holds the server setting together with its name and value, both read at
        /// the time of this call.
        /// </summary>
        public static IEnergyFilterDriftTubeSettings ToOmpEnergyFilterDriftTubeSettings(this IomEnergyFilterRCW.EnergyFilterDriftTubeSetting setting)
            => new EnergyFilterDriftTubeSettings(setting, setting.Name, setting.Value);

    }
}
