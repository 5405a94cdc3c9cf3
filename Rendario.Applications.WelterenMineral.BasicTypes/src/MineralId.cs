/*
 * Wraps a Guid as a mineral identifier with value semantics: Equals, GetHashCode and == all
 * compare only the Guid, so separately built instances with the same Guid are equal and work as
 * dictionary keys. Three well-known ids are kept as static singletons, two from fixed Guids and
 * Porosity from BusinessConstants. Other ids come from an IIdSource or from CreateAnonymous.
 */
using System;

// ReSharper disable InconsistentNaming

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public sealed class MineralId : IEquatable<MineralId>
    {
        /// <summary>
        /// Fixed Guids keep these ids identical from run to run, unlike ids from CreateAnonymous.
        /// </summary>
        private static readonly MineralId UnclassifiedInstance = new MineralId(new Guid("{FDDCB797-095C-4AB7-B17E-A7F998EA5821}"));
        private static readonly MineralId UnmeasuredInstance = new MineralId(new Guid("92E60CDF-30A1-4959-9716-906084A6432B"));
        private static readonly MineralId PorosityInstance = new MineralId(Models.BusinessConstants.PorosityMineralId);
        private readonly Guid _guid;

        public interface IIdSource
        {
            Guid Guid { get; }
        }

        /// <summary>
        /// Copies the source's Guid once at construction; a null source throws
        /// NullReferenceException when its Guid is read.
        /// </summary>
        public MineralId(IIdSource idSource) : this(idSource.Guid)
        {
        }

        private MineralId(Guid guid)
        {
            _guid = guid;
        }

        public Guid AsGuid => _guid;

        /// <summary>
        /// Yields, for example, "MineralId-" followed by the Guid in its default hyphenated form.
        /// </summary>
        public string AsUniqueString => $"{GetType().Name}-{_guid.ToString()}";

        public override string ToString() => AsUniqueString;

        public static MineralId Unclassified => UnclassifiedInstance;

        public static MineralId Unmeasured => UnmeasuredInstance;

        public static MineralId Porosity => PorosityInstance;

        public static MineralId CreateAnonymous() => new MineralId(Guid.NewGuid());

        #region Overrides of Object+(GetHashCode | Equals)

        public override int GetHashCode()
        {
            return _guid.GetHashCode();
        }

        public bool Equals(MineralId other)
        {
            return _guid == other._guid;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Since the class is sealed, this check only admits other MineralId instances.
            if (obj.GetType() != GetType()) return false;
            return Equals(obj as MineralId);
        }

        /// <summary>
        /// The reference check covers two nulls, so null == null is true.
        /// </summary>
        public static bool operator ==(MineralId obj1, MineralId obj2)
        {
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (obj1 is null)
            {
                return false;
            }

            if (obj2 is null)
            {
                return false;
            }

            // Return true if the fields match:
            return obj1.Equals(obj2);
        }

        public static bool operator !=(MineralId obj1, MineralId obj2) => !(obj1 == obj2);

        #endregion
    }
}
