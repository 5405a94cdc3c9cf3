/*
 * Wraps a chemical element symbol string as a typed value with value equality. Instances come from
 * a QSElement directly or from Create, which takes a symbol or a full element name from a mineral
 * component or elemental variation and reduces it to the periodic-table symbol. Equality and
 * hashing look only at that stored symbol, so a name and a symbol for the same element compare
 * equal.
 */
using System;
using System.Xml.Serialization;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class ElementSymbol
    {
        private ElementSymbol(string symbol)
        {
            AsString = symbol;
        }

        public ElementSymbol(QSElement element)
        {
            AsString = element.Symbol;
        }

        public string AsString { get; private set; }

        /// <summary>
        /// Thrown by Create when the text matches neither a symbol nor a name; it keeps the raw
        /// text and the object it came from for diagnostics.
        /// </summary>
        public class InvalidSymbolException : Exception
        {
            public string ElementSymbolOrName { get; private set; }
            public object SourceObject { get; private set; }

            public InvalidSymbolException(string elementSymbolOrName, object sourceObject)
                : base($"Invalid Element Symbol (or name) : {elementSymbolOrName} from source: {sourceObject}")
            {
                ElementSymbolOrName = elementSymbolOrName;
                SourceObject = sourceObject;
            }
        }

        public static ElementSymbol Create(MineralComponent component)
        {
            return Create(component.ElementSymbol, component);
        }

        public static ElementSymbol Create(ElementalVariation variation)
        {
            return Create(variation.ElementSymbol, variation);
        }

        /// <summary>
        /// Null text gives null rather than an exception. The lookup tries the symbol first and
        /// then the name, and the stored value is always element.Symbol, so both "Si" and "Silicon"
        /// produce the same AsString.
        /// </summary>
        private static ElementSymbol Create(string elementSymbolOrName, object sourceObject)
        {
            if (elementSymbolOrName == null)
                return null;

            var element = QSPeriodicTable.GetElement(elementSymbolOrName) ?? QSPeriodicTable.GetElementByName(elementSymbolOrName);
            if (element == null)
            {
                throw new InvalidSymbolException(elementSymbolOrName, sourceObject);
            }
            return new ElementSymbol(element.Symbol);
        }
        
        public override string ToString()
        {
            return $"ElementSymbolName {AsString}";
        }

        #region Equality

        /// <summary>
        /// Static object.Equals returns true when both operands are null and false when only one
        /// is, and otherwise calls the Equals(object) override, so == never dereferences a null
        /// operand.
        /// </summary>
        public static bool operator ==(ElementSymbol left, ElementSymbol right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ElementSymbol left, ElementSymbol right)
        {
            return !Equals(left, right);
        }

        private static bool EqualsInternal(ElementSymbol left, ElementSymbol right)
        {
            // Comparing Name creates problem when user enter "Si" instead if "Silicon"
            return left.AsString == right.AsString;
        }

        public bool Equals(ElementSymbol right)
        {
            return !ReferenceEquals(right, null) && (ReferenceEquals(this, right) || EqualsInternal(this, right));
        }

        /// <summary>
        /// Requires the exact same runtime type, so an instance of a derived class never equals a
        /// plain ElementSymbol here.
        /// </summary>
        public override bool Equals(object right)
        {
            return !ReferenceEquals(right, null) &&
                   (ReferenceEquals(this, right) || (GetType() == right.GetType() && EqualsInternal(this, (ElementSymbol)right)));
        }

        /// <summary>
        /// Both factors come from the same string hash, so equal symbols always produce equal hash
        /// codes, which keeps this consistent with EqualsInternal.
        /// </summary>
        public override int GetHashCode()
        {
            return AsString.GetHashCode() * 397 ^ AsString.GetHashCode();
        }
        #endregion
    }
}
