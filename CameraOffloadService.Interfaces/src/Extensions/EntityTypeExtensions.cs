using System;

namespace CameraOffloadService.Interfaces.Extensions
{
    /// <summary>
    /// Entity Type enumeration extensions methods
    /// </summary>
    public static class EntityTypeExtensions
    {
        /// <summary>
        /// Uses the "EntityTypeAttribute" attribute to obtain an EntityType value based on the enumeration value passed in
        /// </summary>
        /// <param name="value">Target enum value</param>
        public static EntityType GetEntityType(this Enum value)
        {
            // This works only for a value equal to a single named field. A value with no matching
            // name, such as an undefined number or combined flags, makes GetField return null, and
            // the call then throws NullReferenceException.
            var metadataAttributes = (EntityTypeAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(EntityTypeAttribute), false);
            if (metadataAttributes.Length == 0)
            {
                // Enum values without the attribute, such as AcquisitionImageType.Unknown, map to
                // EntityType.Unknown and do not throw.
                return EntityType.Unknown;
            }
            else
            {
                // Only the first attribute is used.
                return metadataAttributes[0].EntityType;
            }
        }
    }
}
