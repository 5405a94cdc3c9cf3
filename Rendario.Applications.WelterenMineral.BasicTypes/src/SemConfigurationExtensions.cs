/*
 * Decides whether two SEM configurations match. SEM type and X-ray detector names are compared
 * case-insensitively under the invariant culture. Beam voltages must lie within a tolerance of
 * 1/150 of the first configuration's voltage. IsIdenticalTo requires all three checks, and each
 * check is also public so a configuration can be matched against single values.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public static class SemConfigurationExtensions
    {
        /// <summary>
        /// Relative tolerance: at 15 kV the allowed difference is 15 / 150 = 0.1 kV.
        /// </summary>
        public const double AllowedBeamVoltageDivergence = 1.0 / 150;

        /// <summary>
        /// Two nulls match through the reference check; one null never matches.
        /// </summary>
        public static bool IsIdenticalTo(this ISemConfiguration configuration, ISemConfiguration otherConfiguration)
        {
            if (ReferenceEquals(configuration, otherConfiguration))
            {
                return true;
            }

            if (configuration == null)
            {
                return false;
            }

            if (otherConfiguration == null)
            {
                return false;
            }

            var beamVoltageIsClose = BeamVoltageAlmostEquals(configuration, otherConfiguration.BeamVoltageKV);
            var xRayDetectorIsIdentical = XrayDetectorEquals(configuration, otherConfiguration.XrayDetector);
            var semTypeIsIdentical = SemTypeEquals(configuration, otherConfiguration.SemType);

            var isIdentical = beamVoltageIsClose && semTypeIsIdentical && xRayDetectorIsIdentical;
            return isIdentical;
        }

        public static bool SemTypeEquals(this ISemConfiguration configuration, string semType)
        {
            // Only the argument goes through DeviceNameMangler.GetSemName; configuration.SemType
            // is compared as stored.
            var mangled = DeviceNameMangler.GetSemName(semType);
            return string.Compare(configuration.SemType, mangled, System.StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        public static bool XrayDetectorEquals(this ISemConfiguration configuration, string xRayDetector)
        {
            return string.Compare(configuration.XrayDetector, xRayDetector, System.StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        public static bool BeamVoltageAlmostEquals(this ISemConfiguration configuration, double otherBeamVoltageKeV)
        {
            // The tolerance scales with the receiver's voltage, so a 0 kV configuration gets zero
            // tolerance.
            var allowedBeamVoltageDivergence = configuration.BeamVoltageKV * AllowedBeamVoltageDivergence;
            return configuration.BeamVoltageKV.AlmostEquals(otherBeamVoltageKeV, allowedBeamVoltageDivergence);
        }

        /// <summary>
        /// Same rule for raw values, with the tolerance taken from targetVoltage.
        /// </summary>
        public static bool BeamVoltageAlmostEquals(double targetVoltage, double otherVoltage)
        {
            var allowedBeamVoltageDivergence = targetVoltage * AllowedBeamVoltageDivergence;
            return targetVoltage.AlmostEquals(otherVoltage, allowedBeamVoltageDivergence);
        }
    }
}
