/*
 * A mutable set of elemental quantification settings, each with a default. Equality compares all
 * fourteen properties, doubles with Equals and strings with ordinal case-sensitive ==. The hash
 * uses four of them, which stays consistent because equal sets share those four. Every property is
 * a value type or a string, so the memberwise Clone gives a fully independent copy.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis
{
    /// <summary>
    /// The settings of an elemental quantification: the minimum concentration reported and the
    /// ZAF matrix correction methods. Two sets are equal when every setting is.
    /// </summary>
    public sealed class ElementalQuantificationParameters : IEquatable<ElementalQuantificationParameters>
    {
        /// <summary>
        /// The settings used where none are given: no corrections, a 35 degree take-off angle and
        /// a 0.05 minimum concentration.
        /// </summary>
        public static ElementalQuantificationParameters Empty => new ElementalQuantificationParameters();

        /// <summary>
        /// Defaults to false, the same as Empty. Empty builds a new instance on each read, so
        /// changing it never alters later defaults.
        /// </summary>
        public bool EnableCorrections { get; set; }
        public double TakeoffAngle { get; set; } = 35;
        public string AbsorptionCorrectionMethod { get; set; } = "PAP";
        public string BackscatterCoefficientMethod { get; set; } = "Love";
        public double ElementMinimumConcentration { get; set; } = 0.05;
        public string FluorescenceCorrectionMethod { get; set; } = "Reed";
        public string PathLengthMethod { get; set; } = "Default";
        public string Phi0EquationMethod { get; set; } = "Love";
        public bool ApplyZafToCarbon { get; set; }
        public string AtomicNumberCorrectionMethod { get; set; } = "Duncumb";
        public string MeanIonizationPotentialMethod { get; set; } = "Berger";
        public double MinimumRawCarbonConcentration { get; set; }
        public bool NormaliseZafCorrectedResult { get; set; } = true;
        public bool UseTwoPassZafCorrections { get; set; }

        public ElementalQuantificationParameters Clone() => (ElementalQuantificationParameters)MemberwiseClone();

        public bool Equals(ElementalQuantificationParameters other)
        {
            // A null argument is never equal. The same instance passes through the full comparison
            // and comes out equal.
            if (ReferenceEquals(other, null)) return false;
            // double.Equals treats NaN as equal to NaN, unlike ==. The method names compare
            // case-sensitively, so "PAP" and "pap" differ.
            return EnableCorrections == other.EnableCorrections
                   && TakeoffAngle.Equals(other.TakeoffAngle)
                   && AbsorptionCorrectionMethod == other.AbsorptionCorrectionMethod
                   && BackscatterCoefficientMethod == other.BackscatterCoefficientMethod
                   && ElementMinimumConcentration.Equals(other.ElementMinimumConcentration)
                   && FluorescenceCorrectionMethod == other.FluorescenceCorrectionMethod
                   && PathLengthMethod == other.PathLengthMethod
                   && Phi0EquationMethod == other.Phi0EquationMethod
                   && ApplyZafToCarbon == other.ApplyZafToCarbon
                   && AtomicNumberCorrectionMethod == other.AtomicNumberCorrectionMethod
                   && MeanIonizationPotentialMethod == other.MeanIonizationPotentialMethod
                   && MinimumRawCarbonConcentration.Equals(other.MinimumRawCarbonConcentration)
                   && NormaliseZafCorrectedResult == other.NormaliseZafCorrectedResult
                   && UseTwoPassZafCorrections == other.UseTwoPassZafCorrections;
        }

        /// <summary>
        /// Any object that is not of this type becomes null here and so compares unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as ElementalQuantificationParameters);

        /// <summary>
        /// Sets that differ only in the other ten settings share a hash code, which is allowed but
        /// makes them collide in hash tables.
        /// </summary>
        public override int GetHashCode() => (EnableCorrections, TakeoffAngle, ElementMinimumConcentration, AbsorptionCorrectionMethod).GetHashCode();

        /// <summary>
        /// Two nulls are equal. A null left side is handled here, so Equals is never called on
        /// null.
        /// </summary>
        public static bool operator ==(ElementalQuantificationParameters a, ElementalQuantificationParameters b) =>
            ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        public static bool operator !=(ElementalQuantificationParameters a, ElementalQuantificationParameters b) => !(a == b);
    }
}
