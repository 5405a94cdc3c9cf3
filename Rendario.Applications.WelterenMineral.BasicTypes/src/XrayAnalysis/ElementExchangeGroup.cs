/*
 * Describes element exchange variations. Each ElementExchangeGroupVariation links a substituted
 * mineral variation to its reference variation, records the initial and final values for each
 * element, and names the series it belongs to. ElementExchangeGroupSeriesName makes every series
 * name unique by appending a new Guid to the description, so only names sharing that generated
 * string compare equal.
 */
using System;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    public struct ElementValue
    {
        public double InitialValue { get; set; }
        public double FinalValue { get; set; }
    }

    public class ElementExchangeGroupVariation
    {
        public ElementExchangeGroupVariation(
            MineralVariationIdWithSubstitution variationId, 
            MineralVariationIdStandard referenceMineralVariationId, 
            Dictionary<ElementSymbol, ElementValue> assayChanges,
            ElementExchangeGroupSeriesName seriesName)
        {
            VariationId = variationId;
            ReferenceMineralVariationId = referenceMineralVariationId;
            // The dictionary is stored as passed, not copied, so later changes made by the caller
            // show through.
            AssayChanges = assayChanges;
            SeriesName = seriesName;
        }

        public MineralVariationIdWithSubstitution VariationId { get; private set; }
        public MineralVariationIdStandard ReferenceMineralVariationId { get; private set; }
        public Dictionary<ElementSymbol, ElementValue> AssayChanges { get; private set; }
        public ElementExchangeGroupSeriesName SeriesName { get; private set; }
    }

    public class ElementExchangeGroupSeriesName
    {
        /// <summary>
        /// Two series created from the same description still differ, because each one gets its own
        /// Guid.
        /// </summary>
        public ElementExchangeGroupSeriesName(string description) =>
            AsUniqueString = $"{description}-SeriesName-{Guid.NewGuid()}";

        public string AsUniqueString { get; private set; }

        public override string ToString() => $"ElementExchangeGroupSeriesName {AsUniqueString}";

        /// <summary>
        /// object.Equals handles null on either side and then calls the overridden Equals(object).
        /// </summary>
        public static bool operator ==(ElementExchangeGroupSeriesName left, ElementExchangeGroupSeriesName right) =>
            Equals(left, right);

        public static bool operator !=(ElementExchangeGroupSeriesName left, ElementExchangeGroupSeriesName right) =>
            !Equals(left, right);

        private static bool EqualsInternal(ElementExchangeGroupSeriesName left, ElementExchangeGroupSeriesName right)
        {
            return left.AsUniqueString == right.AsUniqueString;
        }

        public virtual bool Equals(ElementExchangeGroupSeriesName right)
        {
            return ReferenceEquals(null, right) == false &&
                   (ReferenceEquals(this, right) || EqualsInternal(this, right));
        }
        /// <summary>
        /// Demands the same runtime type, whereas the typed overload accepts subclasses with the
        /// same string.
        /// </summary>
        public override bool Equals(object right)
        {
            return ReferenceEquals(null, right) == false
                && (ReferenceEquals(this, right) ||
                    (GetType() == right.GetType() && EqualsInternal(this, (ElementExchangeGroupSeriesName)right)));
        }

        /// <summary>
        /// Depends only on AsUniqueString, so values that Equals treats as equal also hash equal.
        /// </summary>
        public override int GetHashCode()
        {
            return AsUniqueString.GetHashCode() * 397 ^ AsUniqueString.GetHashCode();
        }
    }

}
