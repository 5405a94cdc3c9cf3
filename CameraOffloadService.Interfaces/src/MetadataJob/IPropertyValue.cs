namespace CameraOffloadService.Interfaces.MetadataJob
{
    /// <summary>
    /// Property value interface
    /// </summary>
    public interface IPropertyValue
    {
        /// <summary>
        /// Gets or sets the property value name
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Gets or sets the property value description
        /// </summary>
        string Description { get; set; }
        /// <summary>
        /// Gets or sets the property value group
        /// </summary>
        string Group { get; set; }
        /// <summary>
        /// Gets or sets the property value type
        /// </summary>
        PropertyType Type { get; set; }
        /// <summary>
        /// Gets or sets the property value
        /// </summary>
        object Value { get; set; }
    }
}
