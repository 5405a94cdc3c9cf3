/*
 * Holds three correction factors, atomic number, absorption and fluorescence, and exposes their
 * product as the combined correction, recomputed on each read; for example, 1.02, 0.95 and 1.0
 * give 0.969.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public class ZafFactor
    {
        public double ZafCorrection => AtomicNumberCorrection * AbsorptionCorrection * FluorescenceCorrection;
        public double FluorescenceCorrection { get; private set; }
        public double AbsorptionCorrection { get; private set; }
        public double AtomicNumberCorrection { get; private set; }

        public ZafFactor(double z, double a, double f)
        {       
            AtomicNumberCorrection = z;
            AbsorptionCorrection = a;
            FluorescenceCorrection = f;
        }

        public override string ToString()
        {
            return $"{ZafCorrection} : Z={AtomicNumberCorrection}, A={AbsorptionCorrection}, F={FluorescenceCorrection}";
        }
    }
}
