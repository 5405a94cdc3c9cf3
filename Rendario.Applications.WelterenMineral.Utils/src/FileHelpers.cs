using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Rendario.Applications.WelterenMineral.Utils.FileLoading;

namespace Rendario.Applications.WelterenMineral.Utils
{
    /// <summary>
    ///     Includes helpers for dealing with disk usage and free space.
    /// </summary>
    public static class FileHelpers
    {
        /// <summary>
        ///     Returns the available space (in bytes) of the drive designated by
        ///     the supplied filename.
        /// </summary>
        /// <param name="filename">File to check</param>
        /// <returns>The available space in bytes, as a long</returns>
        public static long AvailableSpace(string filename)
        {
            // FullName resolves a relative name against the current directory before its root is
            // taken, e.g. "C:\".
            string rootPath = Path.GetPathRoot(new FileInfo(filename).FullName);
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == rootPath)
                {
                    return drive.TotalFreeSpace;
                }
            }

            // -1 means that no ready drive has a name equal to the root, for instance a share path
            // that has no drive letter.
            return -1;
        }

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// Subfolders are all created first, so each file's destination folder exists before the
        /// file is placed. Each destination path is the source path with the source text replaced
        /// by dest.
        /// </summary>
        public static void CopyDirectory(
            string source,
            string dest,
            Action<double> progressUpdate)
        {
            foreach (string dirPath in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(source, dest));
            }

            // The list is built once, so the count and the loop see the same files.
            IEnumerable<string> srcFiles = Directory.GetFiles(source, "*.*", SearchOption.AllDirectories).ToList();
            int filesCount = srcFiles.Count();
            int filesCopied = 0;

            foreach (string newPath in srcFiles)
            {
                CreateHardLink(newPath, newPath.Replace(source, dest));
                filesCopied++;
                // Progress is a percentage after each file: 3 of 4 files gives 75. With no files
                // the loop never runs, so it never divides by zero and reports nothing.
                progressUpdate.Invoke((double)filesCopied / filesCount * 100);
            }
        }

        public static void CopyDirectoryForce8Bit(
            string source,
            string dest,
            Action<double> progressUpdate)
        {
            foreach (string dirPath in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(dirPath.Replace(source, dest));
            }

            IEnumerable<string> srcFiles = Directory.GetFiles(source, "*.*", SearchOption.AllDirectories).ToList();
            int filesCount = srcFiles.Count();
            int filesCopied = 0;

            foreach (string newPath in srcFiles)
            {
                // Only the ".TIF" extension, in any case, goes through the loader. Every other
                // file, ".TIFF" included, goes to CreateHardLink unchanged.
                if (Path.GetExtension(newPath).ToUpper() == ".TIF")
                {
                    GrayscaleFileLoader fl = new GrayscaleFileLoader(newPath);
                    fl.Save(newPath.Replace(source, dest));
                }
                else
                {
                    CreateHardLink(newPath, newPath.Replace(source, dest));
                }

                filesCopied++;
                progressUpdate.Invoke((double)filesCopied / filesCount * 100);
            }
        }

        /// <summary>
        /// These flags are cleared on an existing destination before it is replaced.
        /// </summary>
        private static readonly IEnumerable<FileAttributes> AttributesToRemove = new[]
                                                                      {
                                                                          FileAttributes.ReadOnly,
                                                                          FileAttributes.Hidden,
                                                                          FileAttributes.System
                                                                      };

        /// <summary>
        /// A missing file yields Normal, so a newly created destination gets Normal attributes
        /// back.
        /// </summary>
        private static FileAttributes GetFileAttributesAndRemoveUndesriableOnes(string fileName)
        {
            var originalFileAttributes = FileAttributes.Normal;

            if (File.Exists(fileName))
            {
                originalFileAttributes = File.GetAttributes(fileName);
                // Each flag is masked out in turn, e.g. ReadOnly|Archive becomes Archive.
                FileAttributes modifiedAttributes = AttributesToRemove.Aggregate(
                    originalFileAttributes, 
                    (current, undesirableAttribute) => current & ~undesirableAttribute);

                File.SetAttributes(fileName, modifiedAttributes);
            }

            return originalFileAttributes;
        }

        private static void CreateHardLink(string sourceFile, string destinationFile)
        {
            // Even if destinationFile has to be deleted beforehand the action of creating a hard link  would fail
            // if any unnecessary file attributes are present (likes ReadOnly, Hidden, System, etc.); this is why
            // we need to get the original file attributes and remove any undesirable ones - let's go the extra mile
            // to copy destinationFile original attributes back to it later on.

            FileAttributes originalAttributes = GetFileAttributesAndRemoveUndesriableOnes(destinationFile);
            // File.Copy without overwrite throws when the destination exists, so any old file is
            // removed first.
            if (File.Exists(destinationFile))
            {
                File.Delete(destinationFile);
            }

            File.Copy(sourceFile, destinationFile);

            // Bring back destinationFile's file attributes
            File.SetAttributes(destinationFile, originalAttributes);
        }

        /// <summary>
        /// Lazily yields the files of the folder that match any of the patterns, then those of each
        /// subfolder in turn; a folder where a file was found is still searched below.
        /// </summary>
        public static IEnumerable<string> EnumerateFilesWithSearchingSubFoldersWhenFound(this string directory,
            IEnumerable<string> searchPatterns)
        {
            // Each pattern is enumerated on its own, so a file that matches two patterns is
            // yielded twice.
            foreach (var pattern in searchPatterns)
            {
                foreach (var file in Directory.EnumerateFiles(directory, pattern))
                {
                    yield return file;
                }
            }

            // Recursion is depth-first and lazy, so a subfolder is only listed once the caller has
            // consumed everything before it.
            foreach (var subFolder in Directory.EnumerateDirectories(directory))
            {
                foreach (var file in subFolder.EnumerateFilesWithSearchingSubFoldersWhenFound(searchPatterns))
                {
                    yield return file;
                }
            }
        }

        /// <summary>
        /// Path helpers.
        /// </summary>
        public static class PathEx
        {
            /// <summary>
            /// The name with every character that a file name may not hold, and every space, replaced.
            /// </summary>
            public static FileInfo SanitizeStringForFileName(string name, string replacement)
            {
                // Space is added to the platform's invalid characters. Duplicates in the list are
                // harmless, because only Contains is used.
                var invalid = Path.GetInvalidFileNameChars().Concat(new[] { ' ', '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
                // Each bad character becomes the whole replacement string: "a b:c" with "_" gives
                // "a_b_c". FileInfo resolves the result against the current directory.
                return new FileInfo(string.Concat(name.Select(c => invalid.Contains(c) ? replacement : c.ToString())));
            }

            public static void CreateDirectoryAndAllRequiredParentDirectoriesForFile(string fileName)
            {
                // A root path has no directory name, so nothing is created for it. CreateDirectory
                // builds all missing parents and does nothing when the folder exists.
                var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
        }
    }
}
