/*
 * Pairs an elemental peak with a concentration that stays settable after construction; ToString
 * prints the concentration as a percentage on that peak.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public class PeakComposition
    {
        public double Concentration { get; set; }
        public ElementalPeak Peak { get; private set; }

        public PeakComposition(ElementalPeak peak, double concentration)
        {
            Peak = peak;
            Concentration = concentration;
        }

        public override string ToString()
        {
            return $"{Concentration}% on peak {Peak}";
        }
    }
}
