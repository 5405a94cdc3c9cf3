/*
 * Maps atomic numbers to display colours from a colour table given at construction or through
 * ReInitialise. ReInitialise requires at least 92 entries and then raises ElementListChanged.
 * Valid atomic numbers run from 1 to the number of entries, which MaxAtomicNumber also reports.
 * The extension method resolves a chemical symbol through the periodic table and then uses the
 * same lookup. The public constructor starts with an empty table, so every colour lookup throws
 * until ReInitialise is called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Colour;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase
{
    public static class IElementDatabaseExtensions
    {
        public static Color GetElementColour(this IElementDatabase elementDatabase, string symbol)
        {
            var element = QSPeriodicTable.GetElement(symbol);
            if (element == null)
            {
                // An unknown symbol throws here instead of reaching the colour lookup with a
                // missing atomic number.
                throw new ArgumentOutOfRangeException(symbol, string.Format("The symbol {0} is not a valid atomic symbol", symbol));
            }
            return elementDatabase.GetElementColour(element.AtomicNumber);
        }
    }

    public class ElementDatabase : IElementDatabase
    {
        public const int MinimumNumberOfElementsStored = 92;

        private IReadOnlyDictionary<int, ElementColour> _elementColours;

        public ElementDatabase()
        {
            _elementColours = new Dictionary<int, ElementColour>();
        }

        /// <summary>
        /// This constructor runs the same check as ReInitialise. Nothing can have subscribed yet,
        /// so raising the event here reaches no handler.
        /// </summary>
        internal ElementDatabase(IReadOnlyDictionary<int, ElementColour> elementalColours)
        {
            ReInitialise(elementalColours);
        }

        public void ReInitialise(IReadOnlyDictionary<int, ElementColour> elementalColours)
        {
            _elementColours = elementalColours;
            // With fewer than 92 entries the call throws and the change event is not raised.
            if (_elementColours.Count < MinimumNumberOfElementsStored)
            {
                const string msg = "Not enough element colours were supplied - need enough to cover hydrogen to uranium, with a blank entry for the nuk";
                throw new ArgumentException(msg, "elementalColours");
            }

            // The event field is null when there are no subscribers. Handlers run synchronously on
            // the caller's thread before ReInitialise returns.
            if (ElementListChanged != null) { ElementListChanged(); }
        }

        public event ElementListChanged ElementListChanged;

        public Color GetElementColour(int atomicNumber)
        {
            // With 92 entries, atomic number 92 passes and 93 or 0 throws. The upper bound is the
            // entry count, not the highest key.
            if (atomicNumber < 1 || atomicNumber > _elementColours.Count)
            {
                throw new ArgumentOutOfRangeException("atomicNumber", String.Format("The atomic number {0} is out of range", atomicNumber));
            }

            var rgb = _elementColours[atomicNumber].Colour;

            return Color.FromArgb(rgb.A, rgb.R, rgb.G, rgb.B);
        }

        /// <summary>
        /// The dictionary's Values is captured when this query is built, and the sort runs again on
        /// every enumeration. A query obtained before ReInitialise therefore still reads the old
        /// table.
        /// </summary>
        public IEnumerable<int> GetElementsInDisplayOrder()
        {
            return from el in _elementColours.Values
                   orderby el.SortOrder
                   select el.AtomicNumber;
        }

        public IEnumerable<int> GetDefaultDisplayElements()
        {
            return from el in _elementColours.Values
                   where el.DefaultChecked
                   select el.AtomicNumber;
        }

        public int MaxAtomicNumber
        {
            get { return _elementColours.Count; }
        }
    }

    public class ElementDatabaseException : Exception
    {
        public ElementDatabaseException(string message) : base(message)
        {
        }

        public ElementDatabaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
