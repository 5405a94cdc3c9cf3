using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Report
{
    /// <summary>
    /// Brightness-threshold reporting that splits the backscatter histogram into porosity,
    /// organics, background and mineral ranges.
    /// </summary>
    public interface IBseReporting
    {
        ThresholdValues Range1Threshold { get; }

        ThresholdValues Range2Threshold { get; }

        Color PorosityColour { get; }

        Color OrganicsColour { get; }

        /// <summary>
        /// Null when the area has not been measured yet, which is distinct from a measured zero.
        /// </summary>
        float? PorosityAreaPercentage { get; }

        float? OrganicsAreaPercentage { get; }

        double PorosityWeight { get; }

        double OrganicsWeight { get; }

        double PorosityDensity { get; set; }

        double OrganicsDensity { get; set; }

        Histogram Histogram { get; }

        /// <summary>
        /// Nullable because a grey level can fall outside every range and then has no colour.
        /// </summary>
        Color? GetColour(byte value);

        bool NormalizedWithPorosity { get; set; }

        bool NormalizedWithOrganics { get; set; }

        ICollection<BseRange> MineralRanges { get; }

        /// <summary>
        /// Saved ranges hold the last committed thresholds, while the current ranges follow live
        /// edits until SaveThresholds copies them across.
        /// </summary>
        BseRange SavedPorosityRange { get; }

        BseRange SavedOrganicsRange { get; }

        BseRange SavedBackgroundRange { get; }

        BseRange CurrentPorosityRange { get; }

        BseRange CurrentOrganicsRange { get; }

        BseRange CurrentBackgroundRange { get; }

        bool HasBackground { get; }

        bool HasPorosity { get; }

        bool HasOrganics { get; }

        bool HasRange1 { get; }

        bool HasRange2 { get; }
       

        void SaveThresholds();

        /// <summary>
        /// The two ranges are set together, each with its own colour, density and type, so the
        /// arguments must stay paired by index.
        /// </summary>
        void Reinitialise(Color range1Color,
         Color range2Color,
         double range1Density,
         double range2Density,
         BseRangeType range1Type,
         BseRangeType range2Typem);
    }
}
