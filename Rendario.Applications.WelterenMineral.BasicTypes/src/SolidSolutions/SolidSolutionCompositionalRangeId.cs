/*
 * Identifies one compositional range inside a solid solution by pairing the solid solution name
 * with the range. Equality needs the same solid solution name and the same range Name. GetHashCode
 * and CompareTo go through AsFriendlyString, which gives the solid solution name for a full-range
 * entry and the range name otherwise. Three shared sentinel ids span the full range for
 * unclassified, unmeasured and porosity data. The anonymous factories build a fresh solid
 * solution, range and definition, all with GUID names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions
{
    public sealed class SolidSolutionCompositionalRangeId : IEquatable<SolidSolutionCompositionalRangeId>, IComparable<SolidSolutionCompositionalRangeId>
    {
        /// <summary>
        /// Public mutable fields. GetHashCode and CompareTo read both through AsFriendlyString, so
        /// neither may change while the id is a key in a hashed or sorted collection.
        /// </summary>
        public SolidSolutionName SolidSolutionName;
        public Models.CompositionalRange CompositionalRange;
        /// <summary>
        /// Built once, so Unclassified, Unmeasured and Porosity return the same object on every
        /// call and == matches them on the reference check.
        /// </summary>
        private static readonly SolidSolutionCompositionalRangeId UnclassifiedInstance = new SolidSolutionCompositionalRangeId(SolidSolutionName.Unclassified, Models.CompositionalRange.CreateFullRange(SolidSolutionName.Unclassified.AsString, Color.Orange));
        private static readonly SolidSolutionCompositionalRangeId UnmeasuredInstance = new SolidSolutionCompositionalRangeId(SolidSolutionName.Unmeasured, Models.CompositionalRange.CreateFullRange(SolidSolutionName.Unmeasured.AsString, Color.Orange));
        private static readonly SolidSolutionCompositionalRangeId PorosityInstance = new SolidSolutionCompositionalRangeId(SolidSolutionName.Porosity, Models.CompositionalRange.CreateFullRange(SolidSolutionName.Porosity.AsString, Color.Black));

        public SolidSolutionCompositionalRangeId(SolidSolutionName solidSolutionName, Models.CompositionalRange compositionalRange)
        {
            SolidSolutionName = solidSolutionName;
            CompositionalRange = compositionalRange;
        }

        public static SolidSolutionCompositionalRangeId Unclassified => UnclassifiedInstance;

        public static SolidSolutionCompositionalRangeId Unmeasured => UnmeasuredInstance;

        public static SolidSolutionCompositionalRangeId Porosity => PorosityInstance;

        /// <summary>
        /// Joins the solid solution name and the range name with a hyphen, so two ranges of the
        /// same name in different solid solutions stay distinct.
        /// </summary>
        public string AsUniqueString()
        {
            return $"{SolidSolutionName.AsString}-{CompositionalRange.Name}";
        }

        /// <summary>
        /// A full-range entry shows its solid solution name; any other shows its range name.
        /// </summary>
        public string AsFriendlyString() => CompositionalRange.EntireRangeFlag ? SolidSolutionName.AsString : CompositionalRange.Name;

        public override string ToString() => $"SSCRD: {AsFriendlyString()}";

        public static bool operator ==(SolidSolutionCompositionalRangeId obj1, SolidSolutionCompositionalRangeId obj2)
        {
            // Also covers the case where both sides are null, which then count as equal.
            if (ReferenceEquals(obj2, obj1))
            {
                return true;
            }
            if (ReferenceEquals(obj1, null))
            {
                return false;
            }
            if (ReferenceEquals(obj2, null))
            {
                return false;
            }

            return obj1.Equals(obj2);
        }

        public static bool operator !=(SolidSolutionCompositionalRangeId obj1, SolidSolutionCompositionalRangeId obj2)
        {
            return !(obj1 == obj2);
        }

        /// <summary>
        /// other must not be null; both operators and Equals(object) filter out null before calling
        /// this.
        /// </summary>
        public bool Equals(SolidSolutionCompositionalRangeId other)
        {
            if (!SolidSolutionName.Equals(other.SolidSolutionName))
            {
                return false;
            }

            // Two null ranges count as equal, and a null range never equals a non-null one.
            if (CompositionalRange == null && (other.CompositionalRange == null))
            {
                return true;
            }

            // Only the range names are compared, not colours or other range data.
            return (CompositionalRange != null && other.CompositionalRange != null) &&
                   CompositionalRange.Name.Equals(other.CompositionalRange.Name);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            // The type check above means the cast here never yields null.
            return Equals(obj as SolidSolutionCompositionalRangeId);
        }

        public override int GetHashCode()
        {
            // Falls back to the object hash when the friendly string is null.
            return (AsFriendlyString())?.GetHashCode() ?? (base.GetHashCode());
        }

        public static SolidSolutionCompositionalRangeId CreateAnonymous()
        {
            return CreateAnonymousForColour(Color.Orange);
        }

        /// <summary>
        /// Every name is a new GUID, so in practice an anonymous id matches no other id.
        /// SetSolidCompositionalRangeForTests links the range back to its new definition before the
        /// id is built.
        /// </summary>
        public static SolidSolutionCompositionalRangeId CreateAnonymousForColour(Color defaultColour)
        {
            var compRange = Models.CompositionalRange.CreateFullRange(Guid.NewGuid().ToString(), defaultColour);
            var solidSolution =
                new SolidSolution {Name = Guid.NewGuid().ToString(), Category = new Category()};
            var definition = new SolidSolutionCompositionalRangeDefinition(Guid.NewGuid(), solidSolution,
                new List<Models.CompositionalRange> {compRange});
            compRange.SetSolidCompositionalRangeForTests(definition);

            return new SolidSolutionCompositionalRangeId(solidSolution.NameTypeSafe, compRange);

        }

        public int CompareTo(SolidSolutionCompositionalRangeId other)
        {
            // Orders by the friendly string using string.CompareTo, which compares by the current
            // culture; other must not be null.
            return AsFriendlyString().CompareTo(other.AsFriendlyString());
        }
    }
}
