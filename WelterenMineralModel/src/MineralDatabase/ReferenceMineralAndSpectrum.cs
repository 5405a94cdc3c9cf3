namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// The reference mineral found closest in chemistry to another mineral, with its measured
    /// spectrum.
    /// </summary>
    public sealed class ReferenceMineralAndSpectrum
    {
        public ReferenceMineralAndSpectrum(Mineral definition, ISpectrumForClassification<long> spectrum, string targetMineralName, double chemistryError)
        {
            Definition = definition;
            Spectrum = spectrum;
            TargetMineralName = targetMineralName;
            ChemistryError = chemistryError;
        }

        public Mineral Definition { get; }

        public ISpectrumForClassification<long> Spectrum { get; }

        public string TargetMineralName { get; }

        public double ChemistryError { get; }
    }
}
