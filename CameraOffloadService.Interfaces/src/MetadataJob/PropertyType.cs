namespace CameraOffloadService.Interfaces.MetadataJob
{
    /// <summary>
    /// Enumerates property value types
    /// </summary>
    public enum PropertyType
    {
        /// <summary>
        /// Integer property value type
        /// </summary>
        Integer,
        /// <summary>
        /// Float property value type
        /// </summary>
        Float,
        /// <summary>
        /// String property value type
        /// </summary>
        String,
        /// <summary>
        /// Enum property value type
        /// </summary>
        Enum,
        /// <summary>
        /// DateTime property value type
        /// </summary>
        DateTime,
        /// <summary>
        /// Boolean property value type
        /// </summary>
        Boolean
    }
}
