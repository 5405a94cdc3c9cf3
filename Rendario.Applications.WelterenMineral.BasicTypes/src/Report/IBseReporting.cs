/*
 * Provides a histogram and a collection of BseRange entries for minerals, together with a call
 * that saves thresholds.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Report
{
    public interface IBseReporting
    {
        Histogram Histogram { get; }

        /// <summary>
        /// Declared as ICollection, which exposes Add and Remove, so holders can change the ranges
        /// unless the implementation is read-only.
        /// </summary>
        ICollection<BseRange> MineralRanges { get; }

        void SaveThresholds();
    }
}
