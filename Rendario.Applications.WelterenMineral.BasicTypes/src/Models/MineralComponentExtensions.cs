using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public static class MineralComponentExtensions
    {
        /// <summary>
        /// Built once; symbols listed more than once are harmless because Except removes every
        /// occurrence.
        /// </summary>
        private static readonly List<string> ElementsWithSpectra =
           QSPeriodicTable.ElementsByNumber.Select(e => e.Symbol)
                  .Except(new[] { "H", "He", "Li", "Be", "B" }) // qsdtsa does not support 
                  .Except(new[] { "Rb", "N", "Pm" }) // we don't normally see these, so excluding these elements allows for a more liberal percentage cutoff 
                  .Except(new[] { "He", "Ne", "Ar", "Kr", "Xe", "Rn" }) // noble gases 
                  .Except(new[] { "Tc", "Pm", "Po", "At", "Fr", "Ra", "Ac", "Pa", }).ToList(); // missing spectra
        public static bool IsEdsFriendly(this MineralComponent mineralComponent)
        {
            // Needs a positive share and an element that has a spectrum; a zero or negative
            // percentage is never counted.
            return mineralComponent.Percentage > 0 && ElementsWithSpectra.Contains(mineralComponent.ElementSymbol);
        }
    }
}
