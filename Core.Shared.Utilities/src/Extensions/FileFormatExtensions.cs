using Core.Shared.Utilities.FileAndDisk;
using System;

namespace Core.Shared.Utilities.Extensions
{
    /// <summary>
    /// Extensions for the <see cref="FileFormat" /> enum.
    /// </summary>
    public static class FileFormatExtensions
    {
        /// <summary>
        /// Returns the file extension for the given file format.
        /// </summary>
        /// <param name="fileFormat">The file format.</param>
        /// <returns>The file extension.</returns>
        public static string ToFileExtension(this FileFormat fileFormat)
        {
            // Each FileFormat member needs a case here, in ToContentType and in both From methods.
            // An unmapped member throws.
            switch (fileFormat)
            {
                case FileFormat.Mrc:
                    return ".mrc";
                case FileFormat.Tiff:
                    return ".tiff";
                case FileFormat.Json:
                    return ".json";
                case FileFormat.Zip:
                    return ".zip";
                case FileFormat.Jpg:
                    return ".jpg";
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileFormat), fileFormat, null);
            }
        }

        /// <summary>
        /// Returns the file format from the given file extension.
        /// </summary>
        /// <param name="fileExtension">The file extension.</param>
        /// <returns>The FileFormat.</returns>
        /// <exception cref="System.ArgumentException">
        /// </exception>
        public static FileFormat FromFileExtension(string fileExtension)
        {
            // Case-insensitive, and the leading dot is required, so "tif" throws. ".tif" and
            // ".jpeg" are accepted, but ToFileExtension returns ".tiff" and ".jpg", so a round
            // trip can change the text.
            switch (fileExtension.ToUpperInvariant())
            {
                case ".MRC":
                    return FileFormat.Mrc;
                case ".TIF":
                case ".TIFF":
                    return FileFormat.Tiff;
                case ".JSON":
                    return FileFormat.Json;
                case ".ZIP":
                    return FileFormat.Zip;
                case ".JPG":
                case ".JPEG":
                    return FileFormat.Jpg;
            }

            throw new ArgumentException(fileExtension + " is not a valid extension.");
        }

        /// <summary>
        /// Returns the content type for the given file format.
        /// </summary>
        /// <param name="fileFormat">The file format.</param>
        /// <returns>
        /// The content type.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">nameof(fileFormat) - null</exception>
        public static string ToContentType(this FileFormat fileFormat)
        {
            // Keep in step with FromContentType so every returned type maps back to the same
            // format.
            switch (fileFormat)
            {
                case FileFormat.Mrc:
                    return "image/mrc";
                case FileFormat.Tiff:
                    return "image/tiff";
                case FileFormat.Json:
                    return "application/json";
                case FileFormat.Zip:
                    return "application/zip";
                case FileFormat.Jpg:
                    return "image/jpeg";
                default:
                    throw new ArgumentOutOfRangeException(nameof(fileFormat), fileFormat, null);
            }
        }

        /// <summary>
        /// Retrieves the file format from the given content type.
        /// </summary>
        /// <param name="contentType">Type of the content.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">
        /// </exception>
        public static FileFormat FromContentType(string contentType)
        {
            // Only the bare media type matches. A value with parameters, e.g. "application/json;
            // charset=utf-8", throws. "image/tif" is accepted, but ToContentType always returns
            // "image/tiff".
            switch (contentType.ToUpperInvariant())
            {
                case "IMAGE/MRC":
                    return FileFormat.Mrc;
                case "IMAGE/TIF":
                case "IMAGE/TIFF":
                    return FileFormat.Tiff;
                case "APPLICATION/JSON":
                    return FileFormat.Json;
                case "APPLICATION/ZIP":
                    return FileFormat.Zip;
                case "IMAGE/JPEG":
                    return FileFormat.Jpg;
            }

            throw new ArgumentException(contentType + " is not a valid extension.");
        }
    }
}
