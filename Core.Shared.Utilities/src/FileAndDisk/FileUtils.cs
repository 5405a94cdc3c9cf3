/*
 * Static helpers for files, directories and paths. The file and directory operations catch
 * exceptions and return a Result whose Error holds the message, so callers test IsFailure instead
 * of catching. Only MakeSureDirectoryExists and ReplaceSpecialCharacters throw, and only for bad
 * arguments. The other helpers convert binary size units, rewrite path strings and open Explorer
 * on a file.
 */
namespace Core.Shared.Utilities.FileAndDisk
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Extensions;
    using Interfaces;
    using Resources;

    /// <summary>
    /// File and path utils
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Binary units: OneMB is 1,048,576 bytes and OneGB is 1,073,741,824 bytes.
        /// </summary>
        private const long OneKB = 1024;
        private const long OneMB = OneKB * OneKB;
        private const long OneGB = OneMB * OneKB;

        /// <summary>
        /// FileInfo.Length runs on the thread pool. A missing file or a bad path throws there and
        /// becomes a failed Result whose message holds the file name, a newline and the full
        /// exception text.
        /// </summary>
        public static Task<Result<long>> GetFileSizeAsync(string fileName)
        {
            return Task.Run(() =>
            {
                try
                {
                    var fileInfo = new FileInfo(fileName);
                    return Result.Ok(fileInfo.Length);
                }
                catch (Exception ex)
                {
                    return Result.Fail<long>(Messages.CanNotDetermineFileSize.FormatInvariant(fileName, Environment.NewLine, ex.ToString()));
                }
            });
        }

        /// <summary>
        /// Null or empty input throws. Any other error, such as an invalid path or denied access,
        /// comes back as a failed Result. CreateDirectory also creates any missing parent
        /// directories.
        /// </summary>
        public static Result MakeSureDirectoryExists(string directory)
        {
            if (directory == null)
            {
                throw new ArgumentNullException(nameof(directory));
            }

            if (directory == string.Empty)
            {
                throw new ArgumentException("Argument is empty", nameof(directory));
            }

            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// A missing directory counts as success. Directory.Delete is called without the recursive
        /// flag, so a directory that still holds entries throws and the call returns a failure.
        /// </summary>
        public static Result DeleteDirectory(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory);
                }

                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }

        public static Result DeleteFile(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }

        public static Result RenameFile(string oldFileName, string newFileName)
        {
            try
            {
                // File.Move throws when the destination already exists or the source is missing,
                // and both cases come back as a failed Result.
                File.Move(oldFileName, newFileName);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }

        public static string ReplaceSpecialCharacters(string input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            var invalidCharacters = Path.GetInvalidFileNameChars().ToList();
            // The space is added so results contain no blanks: on Windows, "my file?.txt" becomes
            // "my_file_.txt".
            invalidCharacters.Add(' ');

            return invalidCharacters.Aggregate(input, (current, invalidCharacter) => current.Replace(invalidCharacter.ToString(System.Globalization.CultureInfo.InvariantCulture), "_"));
        }

        public static long KilobytesToBytes(long kiloBytes)
        {
            return OneKB*kiloBytes;
        }

        public static long MegabytesToBytes(long megabytes)
        {
            return OneMB*megabytes;
        }

        public static long GigabytesToBytes(long gigabytes)
        {
            return OneGB*gigabytes;
        }

        public static string GetRelativeFileName(string fullFileName, string absolutePart)
        {
            // Every occurrence of absolutePart is removed, then any leading backslashes:
            // "C:\data\a\b.txt" with "C:\data" gives "a\b.txt".
            return fullFileName.Replace(absolutePart, string.Empty).TrimStart('\\');
        }

        public static string ToUnix(this string path)
        {
            return path.Replace('\\', '/');
        }

        public static string GetExtensionWithoutDot(this string path)
        {
            // Returns "" when there is no extension and null for a null path; "a.tar.gz" gives
            // "gz".
            return Path.GetExtension(path)?.TrimStart('.');
        }

        public static void SelectFileInExplorer(string fileName)
        {
            // "/select" is case-sensitive
            var path = $"/e, /select, \"{fileName?.Replace("\"", string.Empty)}\"";
            // Quotes are stripped from the file name so it stays a single quoted argument; a null
            // name yields empty quotes.
            var psi = new ProcessStartInfo() { FileName = "explorer", Arguments = path };
            Process.Start(psi);
        }
    }
}
