/*
 * Presents the fraction files of one acquisition as an indexed image set whose images are loaded
 * from disk only when requested. Create lists the files matching the storage prefix and extension,
 * sorts them and adds them in order through AddRawFile, which gives each its index and raises
 * ImageAvailable, then Completed once the expected count is reached. Reading an image first checks
 * that its index exists and its file is present and not locked; DeleteImages removes the files and
 * then the folder if nothing else remains in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Omp.Interface.HelperClasses;
using Rendario.Applications.Common.Omp.Interface.Interface;
using Rendario.Applications.Common.Types;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Core.Shared.Utilities.Tasks;
using Core.Shared.Utilities.Interfaces;

namespace TemApp.OneOmp.Generic.Gatan
{
    public class BioQuantumRawImageSet : RawImageSet
    {
        /// <summary>
        /// Expected number of images, taken from the fractionation's NumberOfFractions; IsComplete
        /// and Completed compare the added files against it.
        /// </summary>
        private readonly int numberOfImages;
        public string[] AbsoluteFileNames { get; private set; }
        /// <summary>
        /// Files in index order: image i is the file added i-th, counting from zero. Appends are
        /// guarded by addLock.
        /// </summary>
        private readonly List<string> rawImageFiles;
        private readonly object addLock = new object();

        /// <summary>
        /// Initialised with empty handlers so raising them needs no null check.
        /// </summary>
        public event EventHandler Completed = delegate { };

        public event EventHandler<Rendario.EventArgs<int>> ImageAvailable = delegate { };

        public BioQuantumRawImageSet(int numberOfExpectedImages, string storageFolder)
        {
            numberOfImages = numberOfExpectedImages;
            rawImageFiles = new List<string>(numberOfExpectedImages);
            StorageLocation = storageFolder;
        }

        /// <summary>
        /// A set is built only when intermediate images are saved, the fractions are equidistant
        /// and storage parameters exist.
        /// </summary>
        public static bool CanCreateBioQuantumRawImageSet(IBioQuantumAcqParams acqParams)
        {
            return acqParams.Readout.IntermediateImages &&
                   acqParams.FractionationType is IEquidistantFractionation &&
                   acqParams.FractionStorageParameters != null;
        }

        public static Result<BioQuantumRawImageSet> Create(string rootStoragePath, IBioQuantumAcqParams acqParams,
            IFileSystemProvider fileSystemProvider, BioQuantumCameraDetectorType bioQuantumCameraDetectorType)
        {
            try
            {
                var extension = acqParams.FractionStorageParameters.FileFormat.ToFileExtension();
                // Indirect detectors match the prefix followed by any text and the extension; all
                // others also need a hyphen right after the prefix, so prefix Frames matches
                // Frames-001 but not Frames001.
                var searchPattern = bioQuantumCameraDetectorType == BioQuantumCameraDetectorType.Indirect
                     ? $"{acqParams.FractionStorageParameters.FileNamePrefix}*{extension}"
                     : $"{acqParams.FractionStorageParameters.FileNamePrefix}-*{extension}";

                var folder = Path.Combine(rootStoragePath, acqParams.FractionStorageParameters.Path);
                var files = fileSystemProvider.GetFilesFromDirectory(folder, searchPattern).ToArray();
                // Sorting makes the indexes follow the text order of the file names rather than
                // the order the listing returned them in.
                Array.Sort(files, StringComparer.InvariantCulture);
                var rawImageSet = new BioQuantumRawImageSet(acqParams.FractionationType.NumberOfFractions, folder) { AbsoluteFileNames = files };

                foreach (var file in files)
                {
                    rawImageSet.AddRawFile(file);
                }
                return Result.Ok(rawImageSet);
            }
            catch (Exception e)
            {
                // Any failure while listing or adding becomes a failed result carrying the message
                // instead of an exception.
                return Result.Fail<BioQuantumRawImageSet>(e.Message);
            }
        }

        protected void OnCompleted()
        {
            Completed(this, new EventArgs());
        }

        protected void OnImageAvailable(int imageNr)
        {
            ImageAvailable(this, new Rendario.EventArgs<int>(imageNr));
        }

        public bool IsComplete => numberOfImages == rawImageFiles.Count;
        public string StorageLocation { get; }
        protected override int NumberOfImages => numberOfImages;

        public bool IsImageAvailable(int imageNr)
        {
            return imageNr < rawImageFiles.Count;
        }

        protected override RawImage GetImage(int imageNr)
        {
            ThrowIfImageNrOutOfRange(imageNr);
            ThrowIfImageNotAvailable(imageNr);
            ThrowIfSourceIsMissing(imageNr);
            // The checks run in this order, so an index not yet added fails before the file system
            // is touched.
            ThrowIfSourceIsLockedAfterRetries(imageNr);

            return RetrieveIntermediateImage(imageNr);
        }

        public bool IsEmpty()
        {
            return !rawImageFiles.Any();
        }

        public bool HasFailures { get; internal set; }

        public void DeleteImages()
        {
            foreach (var rawImageFile in rawImageFiles)
            {
                TryDeleteFile(rawImageFile);
            }

            // The folder is removed only when nothing is left in it, so files that failed to
            // delete keep it in place.
            TryDeleteFolderIfEmpty(StorageLocation);
        }

        public void AddRawFile(string fileName)
        {
            int imageIndex;
            lock (addLock)
            {
                // The index is taken under the lock so concurrent adds each get a distinct one;
                // the events are raised outside it.
                rawImageFiles.Add(fileName);
                imageIndex = rawImageFiles.Count - 1;
            }
            OnImageAvailable(imageIndex);

            // Completed fires on the add that brings the count to the expected number, for example
            // the 40th file for 40 fractions, and not on later adds.
            if ((imageIndex + 1) == numberOfImages)
            {
                OnCompleted();
            }
        }

        private void ThrowIfImageNotAvailable(int imageNr)
        {
            if (!IsImageAvailable(imageNr))
            {
                throw new InvalidOperationException("The intermediate image with specified index is not yet available");
            }
        }

        private void ThrowIfSourceIsMissing(int imageNr)
        {
            var file = rawImageFiles[imageNr];
            if (!File.Exists(file))
            {
                throw new FileNotFoundException($"Raw source image file #{imageNr} does not exist", file);
            }
        }

        private void ThrowIfSourceIsLockedAfterRetries(int imageNr)
        {
            var file = rawImageFiles[imageNr];
            // Checks at most three times with a one-second pause after each locked check, so a
            // file that stays locked fails after about three seconds.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                if (Helper.IsFileLocked(file))
                {
                    Log.Notification.Warning(nameof(ThrowIfSourceIsLockedAfterRetries),
                        "Intermediate image file #{0} is locked; retrying after 1 second; attempt: {1}", imageNr, attempt);
                    Thread.Sleep(1000);
                }
                else
                {
                    return;
                }
            }
            throw new UnauthorizedAccessException($"Intermediate image file #{imageNr} is locked and can not be accessed");
        }

        private void TryDeleteFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    Log.Notification.Warning(nameof(TryDeleteFile), "Cannot delete intermediate image {0}; reason: {1}", fileName, ex);
                }
            }
        }

        private void TryDeleteFolderIfEmpty(string folder)
        {
            if (Directory.Exists(folder))
            {
                try
                {
                    var folderIsEmpty = !Directory.EnumerateFileSystemEntries(folder).Any();
                    if (folderIsEmpty)
                    {
                        Directory.Delete(folder);
                    }
                }
                catch (Exception ex)
                {
                    Log.Notification.Warning(nameof(TryDeleteFolderIfEmpty), "Cannot delete intermediate image folder {0}; reason: {1}", folder, ex);
                }
            }
        }

        private RawImage RetrieveIntermediateImage(int imageNr)
        {
            var file = rawImageFiles[imageNr];
            var image = ImageFileReader.Load(file);
            return image;
        }
    }
}
