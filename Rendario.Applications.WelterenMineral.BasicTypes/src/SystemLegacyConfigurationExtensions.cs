/*
 * Treats a legacy calibration as complete only when none of its five coefficients A to E is NaN;
 * infinite values still pass.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public static class SystemLegacyConfigurationExtensions
    {
        // Check if all values are defined
        public static bool IsCalibrated(this ISystemLegacyConfiguration calibration)
        {
            return (!double.IsNaN(calibration.A) && !double.IsNaN(calibration.B) && !double.IsNaN(calibration.C) && !double.IsNaN(calibration.D) && !double.IsNaN(calibration.E));
        }
    }
}
