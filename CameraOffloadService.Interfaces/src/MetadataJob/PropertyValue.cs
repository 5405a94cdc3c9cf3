using System;

namespace CameraOffloadService.Interfaces.MetadataJob
{
    /// <summary>
    /// Property value
    /// </summary>
    public sealed class PropertyValue : IPropertyValue
    {
        /// <summary>
        /// Gets or sets the property name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the property description
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the property group
        /// </summary>
        public string Group { get; set; }
        /// <summary>
        /// Gets or sets the property type
        /// </summary>
        public PropertyType Type { get; set; }
        /// <summary>
        /// Gets or sets the property value
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Creates an integer property value
        /// </summary>
        /// <param name="name">Metadata name</param>
        /// <param name="value">Metadata value</param>
        /// <returns>Integer property value</returns>
        public static PropertyValue Create(string name, int value)
        {
            // The value is boxed as an int with Type Integer, so readers must unbox Value as int
            // and not as long.
            return new PropertyValue
            {
                Name = name,
                Type = PropertyType.Integer,
                Value = value,
            };
        }
        /// <summary>
        /// Creates a float property value
        /// </summary>
        /// <param name="name">Metadata name</param>
        /// <param name="value">Metadata value</param>
        /// <returns>Float property value</returns>
        public static PropertyValue Create(string name, double value)
        {
            // A double is stored with Type Float; no float-precision conversion happens here.
            return new PropertyValue
            {
                Name = name,
                Type = PropertyType.Float,
                Value = value,
            };
        }
        /// <summary>
        /// Creates a string property value
        /// </summary>
        /// <param name="name">Metadata name</param>
        /// <param name="value">Metadata value</param>
        /// <returns>String property value</returns>
        public static PropertyValue Create(string name, string value)
        {
            // A null value is stored as-is, still tagged as String.
            return new PropertyValue
            {
                Name = name,
                Type = PropertyType.String,
                Value = value,
            };
        }
        /// <summary>
        /// Creates a boolean property value
        /// </summary>
        /// <param name="name">Metadata name</param>
        /// <param name="value">Metadata value</param>
        /// <returns>Boolean property value</returns>
        public static PropertyValue Create(string name, bool value)
        {
            // Stored as a boxed bool with Type Boolean.
            return new PropertyValue
            {
                Name = name,
                Type = PropertyType.Boolean,
                Value = value,
            };
        }
        /// <summary>
        /// Creates an enumeration value. Value string should contain the enum's constant name
        /// </summary>
        /// <param name="name">Metadata name</param>
        /// <param name="value">Metadata value</param>
        /// <returns>Enumeration property value</returns>
        public static PropertyValue Create(string name, Enum value)
        {
            // The value is stored as the constant name from ToString(), not the number. A flags
            // value is stored as a comma-separated name list, and a value with no named constant
            // is stored as digits. A null value throws NullReferenceException.
            return new PropertyValue
            {
                Name = name,
                Type = PropertyType.Enum,
                Value = value.ToString(),
            };
        }
        /// <summary>
        /// Creates a date time property value
        /// </summary>
        /// <param name="name">Metadata name</param>
        /// <param name="value">Metadata value as a System.DateTime instance (must be in UTC timezone)</param>
        /// <returns>Date time property value</returns>
        public static PropertyValue Create(string name, DateTime value)
        {
            // Value keeps the DateTime as passed, with no UTC conversion. A Local or Unspecified
            // kind is sent unchanged.
            return new PropertyValue
            {
                Name = name,
                Type = PropertyType.DateTime,
                Value = value,
            };
        }
    }
}
