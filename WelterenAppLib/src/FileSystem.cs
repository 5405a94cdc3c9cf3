using System;
using System.Collections.Generic;
using System.IO;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace WelterenAppLib
{
    /// <summary>
    /// Thin wrapper over System.IO so callers can substitute a fake file system; exceptions from
    /// the framework calls pass straight through.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        /// <summary>
        /// Create directory
        /// </summary>
        /// <param name="directory">This is the file path that has to be created</param>
        public void CreateDirectory(string directory)
        {
            // Does nothing if the directory already exists, and creates any missing parent
            // folders.
            Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// This method will delete the file in the given path
        /// </summary>
        /// <param name="filename">This is the file path that has to be deleted</param>
        public void DeleteFile(string filename)
        {
            // File.Delete does not throw when the file is absent, so a missing file looks the same
            // as a successful delete.
            File.Delete(filename);
        }

        /// <summary>
        /// This method will check for a particular directory exists in the given path
        /// </summary>
        /// <param name="directory">The path that needs to be checked</param>
        /// <returns>It will returns true if directory exitst</returns>
        public bool DirectoryExists(string directory)
        {
            return Directory.Exists(directory);
        }

        /// <summary>
        ///  This method will check for a particular file exists in the given path
        /// </summary>
        /// <param name="filename">The path that needs to be checked</param>
        /// <returns>It will returns true if file exists</returns>
        public bool FileExists(string filename)
        {
            return File.Exists(filename);
        }

        /// <summary>
        /// This method computes the size of the file
        /// </summary>
        /// <param name="filename">The path of the file that needs to be checked</param>
        /// <returns>Returns the size of the file</returns>
        public long GetFileSize(string filename)
        {
            FileInfo fileInfo = new FileInfo(filename);

            // FileInfo.Exists is false for a directory path too, so a folder also yields -1.
            if (fileInfo.Exists)
                return fileInfo.Length;

            // -1 stands in for "no file"; callers must check for it before using the value as a
            // length.
            return -1;
        }

        /// <summary>
        /// This method will rename the directory
        /// </summary>
        /// <param name="existingFolder">The existing name of the folder</param>
        /// <param name="newFolder">The new name of the folder</param>
        public void RenameDirectory(string existingFolder, string newFolder)
        {
            Directory.Move(existingFolder, newFolder);
        }

        /// <summary>
        /// This method will get the last modified date of the file in the given path
        /// </summary>
        /// <param name="filename">The path of the file</param>
        /// <returns>The last modified date of the file</returns>
        public DateTime GetLastModifiedDate(string filename)
        {
            if (File.Exists(filename))
                return File.GetLastWriteTime(filename);

            // DateTime.MinValue means the file is absent; a real file never has that timestamp.
            return DateTime.MinValue;
        }

        /// <summary>
        /// set the modified time of a file
        /// </summary>
        /// <param name="filename">file which time has to be modified</param>
        /// <param name="dateTime">which date to be set</param>
        public void SetLastModifiedDate(string filename, DateTime dateTime)
        {
            // A missing file is silently skipped instead of making SetLastWriteTime throw.
            if (!File.Exists(filename))
                return;

            File.SetLastWriteTime(filename, dateTime);
        }

        /// <summary>
        /// This method will move the file in the given path
        /// </summary>
        /// <param name="sourceFilename">The path of the source file</param>
        /// <param name="destinationFilename">The path of the destination file</param>
        public void MoveFile(string sourceFilename, string destinationFilename)
        {
            // File.Move throws if the destination already exists; it never overwrites.
            File.Move(sourceFilename, destinationFilename);
        }

        /// <summary>
        /// This method will truncate the file to zero bytes in the given path
        /// </summary>
        /// <param name="filename">The path of the file that needs to be truncated</param>
        public void TruncateFileToZeroBytes(string filename)
        {
            // FileMode.Truncate requires the file to exist and throws otherwise; the empty using
            // block just opens and closes the stream.
            using (new FileStream(filename, FileMode.Truncate))
            {
            }
        }

        /// <summary>
        /// This method will open the file in the given path for reading text
        /// </summary>
        /// <param name="filename">The path of the file that needs to opened</param>
        /// <returns>A TextReader object of the file</returns>
        public TextReader OpenFile(string filename)
        {
            // The caller owns the returned reader and must dispose it to release the file handle.
            return File.OpenText(filename);
        }

        /// <summary>
        /// This method returns an array of strings in a given file
        /// </summary>
        /// <param name="filename">The path of the file from where content needs to be read</param>
        /// <returns>An array of strings of the content of the given file</returns>
        public string[] ReadAllLines(string filename)
        {
            return File.ReadAllLines(filename);
        }

        /// <summary>
        /// This method will check for a particular pattern of files in the given folder
        /// </summary>
        /// <param name="folder">The path in which file needs to be search</param>
        /// <param name="searchPattern">the pattern used for checking for files</param>
        /// <param name="searchOption">checking files in the folder and subfolders</param>
        /// <returns>returns the list of file names as string</returns>
        public IEnumerable<string> EnumerateFiles(string folder, string searchPattern, SearchOption searchOption)
        {
            // Enumeration is lazy, so errors inside the folder can surface while iterating, not at
            // this call.
            return Directory.EnumerateFiles(folder, searchPattern, searchOption);
        }

        /// <summary>
        /// This method will list the files in the given folder
        /// </summary>
        /// <param name="folder">The path in which file needs to be search</param>
        /// <returns>list of file names as string</returns>
        public IEnumerable<string> EnumerateFiles(string folder)
        {
            return Directory.EnumerateFiles(folder);
        }

        /// <summary>
        /// This method will delete the directory
        /// </summary>
        /// <param name="existingLocation">The path of the folder</param>
        /// <param name="recursive">Determines whether to delete subdirectories and files.</param>
        public void DeleteDirectory(string existingLocation, bool recursive)
        {
            // Without recursive set, a non-empty directory makes this throw.
            Directory.Delete(existingLocation, recursive);
        }

        /// <summary>
        /// This method will check for a particular directories in the given path
        /// </summary>
        /// <param name="folder">The path in which directory will be search</param>
        /// <returns>the list of directories as string</returns>
        public IEnumerable<string> EnumerateDirectories(string folder)
        {
            return Directory.EnumerateDirectories(folder);
        }
    }
}
