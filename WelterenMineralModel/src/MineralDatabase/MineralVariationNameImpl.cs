/*
 * Plain data holders for mineral variations, substitutions and standard mineral data, with no
 * logic beyond the formatted string of StandardMineralData. The first two classes are freely
 * mutable. StandardMineralData is filled once by its constructor and has private setters.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using JetBrains.Annotations;
using System.Collections.Generic;

 namespace WelterenMineralModel.MineralDatabase
{
    public class MineralSubstitutionDefinitionImpl
    {
        public MineralVariationIdStandard StandardMineralVariationBeingReplaced { get; set; }
		public MineralDatabaseVariation EndPoint { get; set; }
        public ElementExchangeGroupVariation ElementExchange { get; set; }
    }

    public class MineralVariationNameImpl
    {
        public StandardMineralData StandardMineralData { get; set; }
        public MineralComponent Component { get; set; }
        public ElementExchangeGroupSeriesName SeriesName { get; set; }
        public ElementSymbol Symbol { get; set; }
        public IEnumerable<ElementSymbol> AllSymbols { get; set; }
        public float? Value { get; set; }
        public string Description { get; set; }
    }

    public class StandardMineralData
    {
        public Mineral Mineral { get; private set; }
        [NotNull] public MineralReferenceSpectrum Spectrum { get; private set; }
        [NotNull] public MineralDatabaseEntry Entry { get; private set; }
        public MineralVariationIdStandard VariationId { get; private set; }
        public MineralDatabaseVariation EndPoint { get; private set; }

        /// <summary>
        /// Stores the arguments as given, without null checks; Mineral and VariationId must be set
        /// for ToString to work.
        /// </summary>
        public StandardMineralData([NotNull] Mineral mineral, [NotNull] MineralReferenceSpectrum spectrum,
            MineralDatabaseEntry entry, MineralVariationIdStandard variationId, 
            MineralDatabaseVariation endPoint)
        {
            Mineral = mineral;
            Spectrum = spectrum;
            Entry = entry;
            VariationId = variationId;
            EndPoint = endPoint;
        }

        public override string ToString()
        {
            // The default Guid format begins with eight hex digits before the first hyphen, so
            // Substring(0, 8) keeps just that first group.
            return $"{Mineral.Name} [{Spectrum.SpectrumType}] VarationID={VariationId.AsGuid.ToString().Substring(0, 8)}";
        }
    }
}
