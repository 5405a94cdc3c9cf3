/*
 * Static conversions from imported data types to the plugin's own types: stage coordinates to
 * Position, OperatingMode to InstrumentMode and TemplateAreaTypeCommon to TemplateAreaType. The
 * enum conversions throw ArgumentOutOfRangeException for any value without a case, such as a
 * number cast into the enum.
 */
using System;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports;
using Microscope = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    public static class TomographyConverter
    {
        /// <summary>
        /// Fills only the first two Position components from the given doubles and passes null for
        /// the remaining four; callers use it both for stage positions and for positions relative
        /// to them.
        /// </summary>
        public static Position ConvertPosition(double stagePositionX, double stagePositionY)
        {
            return new Position(stagePositionX, stagePositionY, null, null, null, null);
        }

        public static Microscope.InstrumentMode ConvertInstrumentMode(OperatingMode operatingMode)
        {
            switch (operatingMode)
            {
                case OperatingMode.Tem:
                    return Microscope.InstrumentMode.Tem;
                case OperatingMode.Eftem:
                    return Microscope.InstrumentMode.Eftem;
                case OperatingMode.Stem:
                    return Microscope.InstrumentMode.Stem;
                default:
                    // Reached only by an undefined numeric value, since all three named members
                    // have a case.
                    throw new ArgumentOutOfRangeException(nameof(operatingMode), operatingMode, null);
            }
        }

        public static TemplateAreaType ConvertAreaType(TemplateAreaTypeCommon templateAreaType)
        {
            switch (templateAreaType)
            {
                case TemplateAreaTypeCommon.T_TrackingArea:
                    return TemplateAreaType.TrackingArea;
                case TemplateAreaTypeCommon.T_ExposureArea:
                    return TemplateAreaType.ExposureArea;
                case TemplateAreaTypeCommon.T_FocusArea:
                    return TemplateAreaType.FocusArea;
                case TemplateAreaTypeCommon.T_ConditionArea:
                    return TemplateAreaType.ConditionArea;
                default:
                    throw new ArgumentOutOfRangeException(nameof(templateAreaType), templateAreaType, null);
            }
        }
    }
}
