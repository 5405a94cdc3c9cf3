namespace Core.Shared.Utilities.FileAndDisk
{
    /// <summary>
    /// The file formats exchanged with services; see FileFormatExtensions for extensions and content types.
    /// </summary>
    public enum FileFormat
    {
        Unknown,
        Mrc,
        Tiff,
        Json,
        Zip,
        Jpg
    }
}
