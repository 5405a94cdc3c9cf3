using System;
using JetBrains.Annotations;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Defines a type safe Id for a property descriptor.
    /// </summary>
    public sealed class PropertyDescriptorId
    {
        private readonly Guid _guid;

        public PropertyDescriptorId([NotNull] IIdSource idSource)
            : this(idSource.Guid)
        {
        }

        internal PropertyDescriptorId(Guid guid)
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
        public string AsUniqueString => $"{GetType().Name}-{_guid}";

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

        [NotNull]
        public static PropertyDescriptorId Unclassified => UnclassifiedInstance;
        /// <summary>
        /// A fresh guid is made per process, so Unclassified must never be persisted and compared
        /// across runs.
        /// </summary>
        private static readonly PropertyDescriptorId UnclassifiedInstance = CreateAnonymous();

        public static PropertyDescriptorId CreateAnonymous()
        {
            return new PropertyDescriptorId(Guid.NewGuid());
        }

        #region Equality & GetHashCode

        [Pure]
        public static bool operator ==(PropertyDescriptorId left, PropertyDescriptorId right)
        {
            return Equals(left, right);
        }

        [Pure]
        public static bool operator !=(PropertyDescriptorId left, PropertyDescriptorId right)
        {
            return !Equals(left, right);
        }

        [Pure]
        private static bool EqualsInternal(PropertyDescriptorId left, PropertyDescriptorId right)
        {
            // Comparing unique strings is equivalent to comparing guids here, since the type name
            // prefix is always the same.
            return string.Equals(left.AsUniqueString, right.AsUniqueString);
        }

        [Pure]
        public bool Equals(PropertyDescriptorId right)
        {
            return !ReferenceEquals(right, null) && (ReferenceEquals(this, right) || EqualsInternal(this, right));
        }

        [Pure]
        public override bool Equals(object right)
        {
            return !ReferenceEquals(right, null) && (ReferenceEquals(this, right) || (GetType() == right.GetType() && EqualsInternal(this, (PropertyDescriptorId)right)));
        }

        public override int GetHashCode()
        {
            // Kept consistent with equality by hashing the same string used by EqualsInternal.
            return AsUniqueString.GetHashCode()*397 ^ AsUniqueString.GetHashCode();
        }

        #endregion Equality & GetHashCode
    }
}
