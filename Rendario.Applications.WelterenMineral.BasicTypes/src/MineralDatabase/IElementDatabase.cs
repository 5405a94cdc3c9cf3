/*
 * Gives element colours and display orders keyed by atomic number. ReInitialise replaces the
 * colours from a dictionary, and the ElementListChanged event lets listeners react to changes.
 */
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Colour;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    /// <summary>
    /// Parameterless handler type for the ElementListChanged event.
    /// </summary>
    public delegate void ElementListChanged();

    public interface IElementDatabase
    {
        Color GetElementColour(int atomicNumber);

        IEnumerable<int> GetElementsInDisplayOrder();
        
        IEnumerable<int> GetDefaultDisplayElements();

        //number of elements kept in the database
        int MaxAtomicNumber { get; }

        void ReInitialise(IReadOnlyDictionary<int, ElementColour> elementalColours);

        event ElementListChanged ElementListChanged;
    }
}
