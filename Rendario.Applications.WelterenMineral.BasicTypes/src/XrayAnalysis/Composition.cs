/*
 * Holds a mineral's per-element results in a sorted list, together with a confidence value. Each
 * entry carries ZAF factors, a peak ratio and a weight percentage. The composition can rescale the
 * entries so that each of these two columns sums to one.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public class Composition
    {
        public SortedList<int, ElementalData> MineralComposition { get; set; }
        public double Confidence { get; set; }

        public Composition()
        {
            MineralComposition = new SortedList<int, ElementalData>(10);
        }

        /// <summary>
        /// Works in two passes. The first sums the weight percentages and the peak-ratio
        /// concentrations across all entries, and the second divides each entry by those totals, so
        /// every total is complete before any value changes. For weights 30 and 10, the total is 40
        /// and the entries become 0.75 and 0.25. A total of zero or less leaves that column
        /// untouched, which avoids dividing by zero.
        /// </summary>
        public void NormaliseResultsTo100()
        {
            if (MineralComposition == null)
            {
                return;
            }

            double totalConcentration = 0;
            double totalWeightPercentage = 0;
            foreach (int key in MineralComposition.Keys)
            {
                totalWeightPercentage += MineralComposition[key].ElementWeightPercentage;
                totalConcentration += MineralComposition[key].PeakRatio.Concentration;
            }

            foreach (int key in MineralComposition.Keys)
            {
                if (totalConcentration > 0)
                {
                    MineralComposition[key].PeakRatio.Concentration /= totalConcentration;
                }
                if (!(totalWeightPercentage <= 0))
                {
                    MineralComposition[key].ElementWeightPercentage /= totalWeightPercentage;
                }
            }
        }
    }

    public class ElementalData
    {
        public PeakComposition PeakRatio { get; private set; }
        public ZafFactor ZafFactors { get; private set; }
        public double ElementWeightPercentage { get; set; }

        public ElementalData(ZafFactor zafFactors, PeakComposition peakRatio, double elementWeightPercentage)
        {
            ZafFactors = zafFactors;
            PeakRatio = peakRatio;
            ElementWeightPercentage = elementWeightPercentage;
        }

        /// <summary>
        /// Prints a placeholder instead of throwing when the ZAF or peak-ratio data is missing.
        /// </summary>
        public override string ToString()
        {
            var zafText = ZafFactors != null ? ZafFactors.ToString() : "<no zaf data>";
            var peakRatioText = PeakRatio != null ? PeakRatio.ToString() : "<no peak ratio data>";
            return $"{ElementWeightPercentage}%, {peakRatioText}; {zafText}";
        }
    }
}
