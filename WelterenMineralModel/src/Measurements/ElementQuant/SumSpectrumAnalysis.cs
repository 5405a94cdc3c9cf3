/*
 * Holds the result of quantifying one sum spectrum: the range's assay entries, spectrum metadata
 * for storage, element weight percentages, species position, density, the range reference spectrum
 * and assay, the raw composition and the total counts. Only CompositionalRangeId restricts its
 * setter to the assembly.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes;
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Geometry;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;

namespace WelterenMineralModel.Measurements.ElementQuant
{
    public class SumSpectrumAnalysis
    {
        public SolidSolutionCompositionalRangeId CompositionalRangeId { get; internal set; }
        /// <summary>
        /// LongCountGrainQuantService reads only this list, turning each entry's AtomicNumber and
        /// Percentage into a per-grain weight percent.
        /// </summary>
        public List<CompositionalRangeAssay> DatabaseAssay { get; set; }
        public SumSpectrumMetadata DatabaseSpectrumForStorage { get; set; }
        public IReadOnlyDictionary<int, double> ElementalWeightPercent { get; set; }
        public PointSingle SpeciesPosition { get; set; }
        public double Density { get; set; }
        public MineralReferenceSpectrum RangeReferenceSpectrum { get; set; }
        public SortedList<int, ElementalData> RangeReferenceAssay { get; set; }
        public Composition RawNanominComposition { get; set; }
        public long TotalCounts { get; set; }
    }
}
