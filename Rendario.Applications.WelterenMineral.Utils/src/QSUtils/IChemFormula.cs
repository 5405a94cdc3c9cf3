/*
 * Declares a formula that scales by a multiplier and reports amounts per element.
 */
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.Utils.QSUtils
{
    interface IChemFormula
    {
        void SetMultiplier(double value);
        Dictionary<QSElement, double> Elements();
    }
}
