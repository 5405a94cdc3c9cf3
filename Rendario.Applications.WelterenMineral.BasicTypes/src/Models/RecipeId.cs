/*
 * Immutable identifier wrapping a Guid, compared by that Guid rather than by reference. Instances
 * come from an IIdSource, the empty form, or the obsolete FromGuid, and the operators, both Equals
 * overloads and GetHashCode all rest on the wrapped value.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public sealed class RecipeId
    {
        public interface IIdSource
        {
            Guid Guid { get; }
        }

        /// <summary>
        /// A new instance is created on each access, yet it still equals every other empty id
        /// because equality compares the Guids.
        /// </summary>
        public static RecipeId EmptyRecipeId => new RecipeId(Guid.Empty);

        [Obsolete]
        public static RecipeId FromGuid(Guid guid) => new RecipeId(guid);

        public RecipeId(IIdSource idSource)
            : this(idSource.Guid)
        { }

        private RecipeId(Guid guid)
        {
            _guid = guid;
        }

        public Guid AsGuid => _guid;

        public override string ToString()
        {
            return $"RecipeId {_guid}";
        }

        #region Equality
        
        /// <summary>
        /// The static object.Equals treats two nulls as equal and one null as unequal, then calls
        /// the Equals(object) override.
        /// </summary>
        public static bool operator ==(
            RecipeId left,
            RecipeId right)
            => Equals(left, right);

        public static bool operator !=(
            RecipeId left,
            RecipeId right)
            => !Equals(left, right);

        private static bool EqualsInternal(
            RecipeId left,
            RecipeId right)
            => left.AsGuid == right.AsGuid;

        public bool Equals(RecipeId right)
            => ReferenceEquals(null, right)
                ? false
                : ReferenceEquals(this, right) || EqualsInternal(this, right);

        /// <summary>
        /// The exact-type check keeps any other type from matching before the cast.
        /// </summary>
        public override bool Equals(object right)
          => right == null
          ? false
          : ReferenceEquals(this, right)
            || GetType() == right.GetType()
              && EqualsInternal(this, (RecipeId)right);

        public override int GetHashCode()
        {
            // Equal Guids give equal inputs here, so equal ids always get equal hash codes.
            return AsGuid.GetHashCode() * 397 ^ AsGuid.GetHashCode();
        }

        #endregion

        private readonly Guid _guid;
    }
}
