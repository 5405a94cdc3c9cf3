/*
 * Holds an element, its mass, and how that mass splits across compositional range entries.
 */
using System.Collections.Generic;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Report
{
    public struct ElementalDeportment
    {
        public QSElement Element;
        public double ElementMass;
        public Dictionary<CompositionalRangeEntry, double> Deportment;
    }
}
