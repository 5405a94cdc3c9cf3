/*
 * Converts aperture mechanism enums from the IOM aperture-mechanism COM interop types to OMP. It
 * covers which mechanism, its type, its current state and the aperture type. All four methods go
 * only toward OMP and are stateless switches that map each listed value to one OMP value. Anything
 * else throws ArgumentOutOfRangeException with the offending value.
 */
using Rendario.Applications.Common.Types;
using IomApertureMechanismRCW;
using System;
using Rendario.Applications.Common.Omp.Interface;

namespace TemApp.OneOmp.IOM4.Extensions
{
    /// <summary>
    /// Conversion methods for the IOM's Aperturemechanism module.
    /// </summary>
    public static class ApertureMechanismConversions
    {
        /// <summary>
        /// Six mechanism slots, eAM1 through eAM6, map by number to Am1 through Am6. An IOM value
        /// beyond these throws rather than being mapped to a nearby slot.
        /// </summary>
        public static ApertureMechanismId ToOmpApertureMechanismId(this enApertureMechanism apertureMechanism)
        {
            switch (apertureMechanism)
            {
                case enApertureMechanism.eAM1:
                    return ApertureMechanismId.Am1;
                case enApertureMechanism.eAM2:
                    return ApertureMechanismId.Am2;
                case enApertureMechanism.eAM3:
                    return ApertureMechanismId.Am3;
                case enApertureMechanism.eAM4:
                    return ApertureMechanismId.Am4;
                case enApertureMechanism.eAM5:
                    return ApertureMechanismId.Am5;
                case enApertureMechanism.eAM6:
                    return ApertureMechanismId.Am6;
                default:
                    throw new ArgumentOutOfRangeException(nameof(apertureMechanism), apertureMechanism, null);
            }
        }

        /// <summary>
        /// Condenser, objective and switching selected-area diffraction mechanisms convert; any
        /// other IOM mechanism type throws.
        /// </summary>
        public static ApertureMechanismType ToOmpApertureMechanismType(this enApertureMechanismType apertureMechanismType)
        {
            switch (apertureMechanismType)
            {
                case enApertureMechanismType.eCondenser:
                    return ApertureMechanismType.Condenser;
                case enApertureMechanismType.eObjective:
                    return ApertureMechanismType.objective;
                case enApertureMechanismType.eSwitchingSelectedAreaDiffraction:
                    return ApertureMechanismType.SwitchingSelectedAreaDiffraction;
                default:
                    throw new ArgumentOutOfRangeException(nameof(apertureMechanismType), apertureMechanismType, null);
            }
        }

        /// <summary>
        /// The OMP state enum reuses the IOM e-prefixed member names, so every listed case maps to
        /// the identically named value, eight in all. This includes eApertureUnknown, which
        /// converts here rather than throwing.
        /// </summary>
        public static ApertureMechanismState ToOmpApertureMechanismState(this enApertureMechanismState apertureMechanismState)
        {
            switch (apertureMechanismState)
            {
                case enApertureMechanismState.eApertureUnknown:
                    return ApertureMechanismState.eApertureUnknown;
                case enApertureMechanismState.eApertureFaulted:
                    return ApertureMechanismState.eApertureFaulted;
                case enApertureMechanismState.eApertureInCoarsePosition:
                    return ApertureMechanismState.eApertureInCoarsePosition;
                case enApertureMechanismState.eApertureInFinePosition:
                    return ApertureMechanismState.eApertureInFinePosition;
                case enApertureMechanismState.eApertureInManualMode:
                    return ApertureMechanismState.eApertureInManualMode;
                case enApertureMechanismState.eApertureMoving:
                    return ApertureMechanismState.eApertureMoving;
                case enApertureMechanismState.eApertureOut:
                    return ApertureMechanismState.eApertureOut;
                case enApertureMechanismState.eApertureApertureRemovalInProgress:
                    return ApertureMechanismState.eApertureApertureRemovalInProgress;
                default:
                    throw new ArgumentOutOfRangeException(nameof(apertureMechanismState), apertureMechanismState, null);
            }
        }

    /// <summary>
    /// Covers position and selected-area apertures plus four detector apertures: inner, outer, SDD
    /// and DF4. For example, eApertureDetectorSDD becomes ApertureTypeDetectorSdd.
    /// </summary>
    public static ApertureType ToOmpApertureType(this enApertureType apertureType)
        {
            switch (apertureType)
            {
                case enApertureType.eAperturePosition:
                    return ApertureType.ApertureTypePosition;
                case enApertureType.eApertureSelArea:
                    return ApertureType.ApertureTypeSelArea;
                case enApertureType.eApertureDetectorInner:
                    return ApertureType.ApertureTypeDetectorInner;
                case enApertureType.eApertureDetectorOuter:
                    return ApertureType.ApertureTypeDetectorOuter;
                case enApertureType.eApertureDetectorSDD:
                    return ApertureType.ApertureTypeDetectorSdd;
                case enApertureType.eApertureDetectorDF4:
                    return ApertureType.ApertureTypeDetectorDF4;
                default:
                    throw new ArgumentOutOfRangeException(nameof(apertureType), apertureType, null);
            }
        }
    }
}
