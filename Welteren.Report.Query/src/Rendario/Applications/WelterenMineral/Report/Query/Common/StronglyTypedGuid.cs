/*
 * Base for typed Guid identifiers. Each subclass T compares, hashes and prints by its Guid, so two
 * ids of the same type with equal Guids act as one dictionary key. Instances come from Create or
 * CreateAnonymous, which set the Guid on a new T(). AsGuid has a private setter, so nothing
 * outside this class can change the Guid after Create.
 */
using System;

namespace Rendario.Applications.WelterenMineral.Report.Query.Common
{
    public abstract class StronglyTypedGuid<T> : IEquatable<StronglyTypedGuid<T>>
    where T : StronglyTypedGuid<T>, new()
    {
        public Guid AsGuid { get; private set; }

        public static T CreateAnonymous()
        {
            // Guid.NewGuid gives a fresh random value, so separate calls give distinct ids.
            return Create(Guid.NewGuid());
        }

        public static T Create(Guid id)
        {
            var created = new T();
                created.AsGuid = id;
            return created;
        }

        protected StronglyTypedGuid()
        {
        }

        public bool Equals(StronglyTypedGuid<T> other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (ReferenceEquals(this, null))
                return false;

            if (ReferenceEquals(other, null))
                return false;

            // Ids of the same type are equal exactly when their Guids are equal.
            return other.AsGuid == AsGuid;
        }
        public static bool operator ==(StronglyTypedGuid<T> obj1, StronglyTypedGuid<T> obj2)
        {
            if (ReferenceEquals(obj1, obj2))
                return true;

            if (ReferenceEquals(obj1, null))
                return false;

            if (ReferenceEquals(obj2, null))
                return false;

            return obj1.Equals(obj2);
        }

        public static bool operator !=(StronglyTypedGuid<T> obj1, StronglyTypedGuid<T> obj2)
        {
            return !(obj1 == obj2);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals(obj as StronglyTypedGuid<T>);
        }

        public override int GetHashCode()
        {
            // Adding the type's hash makes equal Guids wrapped in different id types likely to
            // hash differently.
            return typeof(T).GetHashCode() + AsGuid.GetHashCode();
        }

        public override string ToString()
        {
            // Only the first 8 hex digits are shown, so different ids can print alike; compare
            // AsGuid to tell them apart.
            return $"{AsGuid.ToString().Substring(0,8)}";
        }

    }
}
