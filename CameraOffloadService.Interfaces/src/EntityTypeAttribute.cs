using System;

namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Entity Type attribute
    /// </summary>
    public sealed class EntityTypeAttribute : Attribute
    {
        /// <summary>
        /// Assigns the entity type
        /// </summary>
        /// <param name="entityType">Entity type</param>
        public EntityTypeAttribute(EntityType entityType)
        {
            // The value is fixed at construction. GetEntityType reads it back through reflection
            // from the enum field this attribute decorates.
            EntityType = entityType;
        }
        /// <summary>
        /// Gets the assigned entity type
        /// </summary>
        public EntityType EntityType { get; }
    }
}
