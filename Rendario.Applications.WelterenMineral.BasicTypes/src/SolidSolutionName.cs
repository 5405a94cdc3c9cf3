/*
 * Identifies a solid solution by a display name paired with a Guid. A value can be built from a
 * SolidSolution, from any ISource, or through the named static factories. Equality, hashing and
 * ordering use the name first and the Guid second, except that any value named like Unclassified
 * matches on its name alone. Static members such as Unclassified, Unmeasured, Background and
 * Porosity return a new instance on every access, so comparisons must use Equals or == rather than
 * reference identity.
 */
using System;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public class SolidSolutionName : IEquatable<SolidSolutionName>, IComparable<SolidSolutionName>
    {
        #region Nested Types and Interfaces
        public interface ISource
        {
            string NameAsString { get; }
            Guid Id { get; }
        }

        #endregion
        public string AsString { get; }
        public Guid Id { get; }

        private SolidSolutionName(string name) : this(name, GuidUtility.CreateSolidSolutionGuid(name))
        {
            
        }

        public SolidSolutionName(SolidSolution solidSolution) : this(solidSolution.Name, solidSolution.Guid)
        {
            
        }

        public SolidSolutionName(ISource source) : this(source.NameAsString, source.Id)
        {

        }

        private SolidSolutionName(string nameAsString, Guid id)
        {
            AsString = nameAsString;
            Id = id;
        }

        public override string ToString()
        {
            return $"SolidSolutionName {AsString}";
        }

        public static SolidSolutionName CreateAnonymous()
        {
            // Every anonymous name shares the same text but gets a fresh Guid, so two calls yield
            // values that are not equal to each other.
            return new SolidSolutionName(AnonymousSolidSolutionNamePrefix, Guid.NewGuid());
        }

        private const string AnonymousSolidSolutionNamePrefix = "SolidSolution:";

        /// <summary>
        /// The Guid is fixed here, but equality ignores it: anything carrying the text
        /// "Unclassified" equals this value.
        /// </summary>
        public static SolidSolutionName Unclassified
            => new SolidSolutionName("Unclassified", Guid.Parse("{585ea343-d940-5717-8708-9b859f562b09}"));

        /// <summary>
        /// A SolidSolution known to be unclassified because it could not be measured
        /// </summary>
        public static SolidSolutionName Unmeasured => new SolidSolutionName("Unmeasured");

        public static SolidSolutionName Background => new SolidSolutionName("Background");

        public static SolidSolutionName Porosity => new SolidSolutionName(Models.BusinessConstants.Porosity);

        /// <summary>
        /// Mirrors Equals: the names must match, and then the Guid decides unless the name is the
        /// Unclassified text.
        /// </summary>
        public static bool operator ==(SolidSolutionName obj1, SolidSolutionName obj2)
        {
            if (obj1.AsString != obj2.AsString) return false;
            if (obj1.AsString == Unclassified.AsString) return true;
            return obj1.Id == obj2.Id;
        }

        public static bool operator !=(SolidSolutionName obj1, SolidSolutionName obj2)
        {
            return !(obj1 == obj2);
        }

        public bool Equals(SolidSolutionName other)
        {
            if (!AsString.Equals(other.AsString)) return false;
            if (AsString == Unclassified.AsString) return true;
            return Id.Equals(other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the same runtime type, unlike the typed Equals overload.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((SolidSolutionName) obj);
        }

        public override int GetHashCode()
        {
            var thisHash = AsString.GetHashCode();
            // Skips the Guid for Unclassified, so that Unclassified names with different Guids,
            // which Equals treats as equal, also hash equal.
            if (AsString == Unclassified.AsString) return thisHash;

            var idHash = Id.GetHashCode();
            return thisHash ^ idHash;
        }

        public int CompareTo(SolidSolutionName other)
        {
            var thisComparison = AsString.CompareTo(other.AsString);
            if (thisComparison != 0)
                return thisComparison;

            // When the names are equal and are the Unclassified text, returns 0 without comparing
            // Guids, matching Equals.
            if (AsString == Unclassified.AsString) return thisComparison;

            return Id.CompareTo(other.Id);
        }

    }
}
