using System;
using JetBrains.Annotations;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// The type argument only keeps ids of different entity types from being mixed at compile time;
    /// it is not used in the value.
    /// </summary>
    public sealed class TypeSafeId<T>
    {
        private readonly Guid _guid;

        public TypeSafeId([NotNull] IIdSource idSource)
            : this(idSource.Guid)
        {
        }

        private TypeSafeId(Guid guid)
        {
            _guid = guid;
        }

        /// <summary>
        /// Returns the Guid backing the unique ID.
        /// </summary>
        public Guid AsGuid => _guid;

        /// <summary>
        /// Use where a string representation of the ID needs to be exposed to other
        /// systems that need to access the guid as well as some information about
        /// what type of object it represents.
        /// </summary>
        public string AsUniqueString => $"{typeof(T).Name}-{_guid}";

        /// <summary>
        /// ToString is identical to AsUniqueString
        /// </summary>
        public override string ToString() => AsUniqueString;

        public interface IIdSource
        {
            /// <summary>
            /// Gets the id.
            /// </summary>
            [NotNull]
            Guid Guid { get; }
        }

        public static TypeSafeId<T> CreateAnonymous()
        {
            return new TypeSafeId<T>(Guid.NewGuid());
        }

        #region Equality & GetHashCode

        [Pure]
        public static bool operator ==(TypeSafeId<T> left, TypeSafeId<T> right)
        {
            // Routes to object.Equals, which handles nulls before calling the override.
            return Equals(left, right);
        }

        [Pure]
        public static bool operator !=(TypeSafeId<T> left, TypeSafeId<T> right)
        {
            return !Equals(left, right);
        }

        [Pure]
        private static bool EqualsInternal(TypeSafeId<T> left, TypeSafeId<T> right)
        {
            return left.AsGuid == right.AsGuid;
        }

        [Pure]
        public bool Equals(TypeSafeId<T> right)
        {
            return !ReferenceEquals(right, null) && (ReferenceEquals(this, right) || EqualsInternal(this, right));
        }

        [Pure]
        public override bool Equals(object right)
        {
            // Also requires the exact runtime type, so ids of different T never compare equal even
            // with the same guid.
            return !ReferenceEquals(right, null) && (ReferenceEquals(this, right) || (GetType() == right.GetType() && EqualsInternal(this, (TypeSafeId<T>)right)));
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Both operands are the same hash, so the result depends only on the guid.
                return (AsGuid.GetHashCode()*397) ^ AsGuid.GetHashCode();
            }
        }

        #endregion Equality & GetHashCode
    }
}
