using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
// ReSharper disable EmptyGeneralCatchClause

namespace Core.Shared.Utilities.FileAndDisk
{
    /// <summary>
    /// Provides methods to create zip archives.
    /// </summary>
    public static class ZipUtils
    {
        /// <summary>
        /// Writes the existing files of the given file names as zip archive into the stream.
        /// Files which can not be read are skipped.
        /// </summary>
        /// <param name="stream">The stream receiving the archive.</param>
        /// <param name="fileNames">The names of the files.</param>
        /// <returns>The names of the files which were added to the archive.</returns>
        public static string[] ZipFiles(Stream stream, IEnumerable<string> fileNames)
        {
            var addedFiles = new List<string>();
            // leaveOpen is true, so the caller's stream outlives the archive. Disposing the
            // archive writes its directory, which must finish before the stream is rewound.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var fileName in fileNames)
                {
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // The path root is stripped so entry names are relative, e.g.
                            // "C:\data\a.txt" becomes "data\a.txt".
                            var name = fileName.Substring(Path.GetPathRoot(fileName).Length);
                            var entry = archive.CreateEntry(name);
                            // FileShare.ReadWrite lets files that others hold open for writing
                            // still be read.
                            using (var entryStream = entry.Open())
                            using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                fileStream.CopyTo(entryStream);
                            }

                            addedFiles.Add(fileName);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Requires a seekable stream. It is rewound so the caller reads the archive from the
            // start.
            stream.Position = 0;
            return addedFiles.ToArray();
        }
    }
}
