/*
 * Derives an Mn FWHM from two sigma terms and returns null while either term is unset.
 */
using System;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public class BrukerEdsEnergyResolution: IEdsVendorEnergyResolution
    {
        //MnFwhm = 2*Math.Sqrt(2*Math.Log(2))*Math.Sqrt(5.898*NEG(sigma_lin)+PS(sigma_abs))
        public double? MnFWHM {
            get
            {
                if (SigmaLin == null || SigmaAbs == null)
                {
                    return null;
                }

                return CalculateMnFWHM();
            }
            set
            {
                // Assigning null clears both sigma terms, which makes the getter return null.
                if (value == null)
                {
                    SigmaLin = SigmaAbs = null;
                    return;
                }
                SigmaLin = 1;
            }
        }
        public double? SigmaAbs { get; set; }
        public double? SigmaLin { get; set; }

        /// <summary>
        /// Takes the square root of 5.898 times SigmaLin plus SigmaAbs and scales it by 2√(2 ln 2),
        /// about 2.3548. For example, SigmaLin 0.001 and SigmaAbs 0.002 give √0.007898 ≈ 0.0889,
        /// and 0.0889 × 2.3548 ≈ 0.209. Both terms must be non-null, since .Value on a null
        /// nullable throws.
        /// </summary>
        public double CalculateMnFWHM()
        {
            var factor = 2 * Math.Sqrt(2 * Math.Log(2));
            return Math.Sqrt(5.898 * SigmaLin.Value + SigmaAbs.Value) * factor;
        }

        public BrukerEdsEnergyResolution() { }
    }
}
