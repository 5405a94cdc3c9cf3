/*
 * Holds five legacy spectral-engine coefficients, A to E; NaN in any one of them marks the whole
 * configuration as uncalibrated.
 */
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// NOTE: NaN means not calibrated - assume scaling function = bypass.
    /// </summary>
    public class SystemLegacyConfiguration : ISystemLegacyConfiguration
    {
        public SystemLegacyConfiguration(double a, double b, double c, double d, double e)
        {
            A = a;
            B = b;
            C = c;
            D = d;
            E = e;
        }

        /// <summary>
        /// Sets all five coefficients to NaN, so IsCalibrated is false.
        /// </summary>
        public SystemLegacyConfiguration() : this(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN)
        {
        }

        public double A { get; set; }

        public double B { get; set; }

        public double C { get; set; }

        public double D { get; set; }

        public double E { get; set; }

        /// <summary>
        /// Kept out of JSON because it is derived from the five stored values; it is true only when
        /// none of them is NaN.
        /// </summary>
        [JsonIgnore]
        public bool IsCalibrated => !double.IsNaN(A) && !double.IsNaN(B) && !double.IsNaN(C) && !double.IsNaN(D) && !double.IsNaN(E);
    }
}
