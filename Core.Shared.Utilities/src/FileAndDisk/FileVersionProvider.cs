/*
 * Returns a file's version string from its version resource, or an empty string when the file is
 * missing or has no file version.
 */
namespace Core.Shared.Utilities.FileAndDisk
{
    using System.Diagnostics;
    using System.IO;
    using Interfaces.FileAndDisk;

    public sealed class FileVersionProvider : IFileVersionProvider
    {
        public string GetFileVersion(string fileName)
        {
            return File.Exists(fileName)
                ? FileVersionInfo.GetVersionInfo(fileName).FileVersion ?? string.Empty
                : string.Empty;
        }
    }
}
