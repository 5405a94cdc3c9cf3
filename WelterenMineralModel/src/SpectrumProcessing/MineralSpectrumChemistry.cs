using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace Welteren.SpectrumProcessing.Types
{
    /// <summary>
    /// A measured (sum) spectrum of a phase together with the phase's known chemistry, as weight
    /// fractions by atomic number.
    /// </summary>
    public sealed class MineralSpectrumChemistry
    {
        public MineralSpectrumChemistry(string name, ISpectrum spectrum, IReadOnlyDictionary<int, double> weightFractions)
        {
            Name = name;
            Spectrum = spectrum;
            WeightFractions = weightFractions;
        }

        public string Name { get; }

        public ISpectrum Spectrum { get; }

        public IReadOnlyDictionary<int, double> WeightFractions { get; }

        public override string ToString() => Name;
    }
}
