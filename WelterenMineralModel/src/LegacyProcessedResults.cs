using Rendario.Applications.WelterenMineral.BasicTypes;
using System;
using System.IO;
using System.Linq;
using Castle.Core.Internal;
using WelterenMineralModel.Classification.Pyramids;

namespace WelterenMineralModel
{
    using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;

    public class LegacyProcessedResults
    {
        /// <summary>
        /// Does nothing once newFolder exists, so repeated calls are cheap. The newest legacy
        /// folder is renamed to newFolder and every other legacy folder found afterwards is
        /// deleted.
        /// </summary>
        public static void Migrate(IMeasurementDataSource datasource,
                                                   string newFolder,
                                                   IFileSystem fileSystem)
        {
            //if the conversion is already complete, then just return
            if(fileSystem.DirectoryExists(newFolder))
            {
                return;
            }

            var legacyFolder = GetProcessedFolder(datasource);

            if(!string.IsNullOrEmpty(legacyFolder))
            {
                fileSystem.RenameDirectory(legacyFolder, newFolder);

                //update the filenames for the pyramids in the migrated result folder to the new scheme so that the
                //original pyramids will not be regenerated (takes more time). New scheme adds the bits for stage1 and stage 2
                PyramidDataPaths newPaths = new PyramidDataPaths(newFolder);
                // Runs only after the rename, because it works on the paths under newFolder.
                newPaths.UpdateLegacyFolderNames();
            }
            
            //movng forward we can now assume that we will only have one processed folder per data source
            //none the less we will loop to find these just in case the user lied
            try
            {
                // Re-queries after each delete, since every call can return the next newest
                // remaining folder; ends when none is found.
                while (!((legacyFolder = GetProcessedFolder(datasource)).IsNullOrEmpty()))
                {
                    fileSystem.DeleteDirectory(legacyFolder, true);
                }
            }
            catch (IOException)
            {
                //while it is unlikely, we can get a sharing violation if multiple programs (test harn, welteren mineral)
                //are trying to migrate the same data at the same time. Swallow exception, if we have an issue here
                //we can't guarantee we cleaned them up, but Welteren Mineral application will only look for the primary results folder
                //so that won't be an issue.
            }
        }

        /// <summary>
        /// A non-empty override means nothing is migrated, so no folder is returned and nothing
        /// gets renamed or deleted.
        /// </summary>
        private static string GetProcessedFolder(IMeasurementDataSource dataSource)
        {
            //Don't migrate if we are overriding the results folder (clean $$$ folder for example)
            if (!string.IsNullOrEmpty(dataSource.ProcessedFolderOverride))
            {
                return null;
            }

            return GetNewestProcessedFolder(dataSource);
        }

        /// <summary>
        /// Builds DataFolder\&lt;prefix&gt;-processed, the undated legacy folder name.
        /// </summary>
        private static string GetProcessedFolderPrefix(IMeasurementDataSource dataSource)
        {
            //Make use of the fact that we know nobody before us defined a different processed folder string
            return Path.Combine(dataSource.DataFolder,
                                string.Format("{0}{1}",
                                              dataSource.GetProcessedFolderPrefix(),
                                              GetProcessedFolderIdentifier()));
        }

        private static string GetProcessedFolderIdentifier()
        {
            return string.Format("-{0}", IntermediateFilenames.LEGACY_PROCESSED_FOLDER);
        }

        /// <summary>
        /// Before searching, undated or old-style dated folders are renamed to the dated scheme, so
        /// the descending name order picks the newest date.
        /// </summary>
        private static string GetNewestProcessedFolder(IMeasurementDataSource dataSource)
        {
            //get all folders that include the value of the ProcessedFolderSuffix in their name
            //If using direcory.getDirectories and passing in the search pattern, then as many as 17 processed folders would be
            //returned as * expands to match stuff with different file systems (filesystem.ignorecase) so using linq based approach
            //to have better control over matching
            string legacyProcessedFolderName = GetProcessedFolderPrefix(dataSource);

            if(Directory.Exists(legacyProcessedFolderName))
            {
                MigrateLegacyProcessedFolder(dataSource);
            }

            var filesystem = new DirectoryInfo(dataSource.DataFolder);
            // Ordinal name order matches date order only because the suffix uses zero-padded
            // fields, for example 2015-03-07-09-05-01-000.
            var newestProcessedFolderName =
                filesystem.EnumerateDirectories().Where(d => d.FullName.Contains(legacyProcessedFolderName))
                          .OrderByDescending(d => d.Name)
                          .Select(d => d.FullName).FirstOrDefault();

            return newestProcessedFolderName;
        }

        private static bool MigrateLegacyProcessedFolder(IMeasurementDataSource dataSource)
        {
            //if the processed folder doesn't exist, then the someone might have modified the data naming so that we
            //can't find the legacy path. In that case they might have already migrated the processed folder but are bad at
            //naming stuff.
            if (Directory.Exists(GetProcessedFolderPrefix(dataSource)))
            {
                MigrateAllOldArchivedProcessedFolders(dataSource.DataFolder);
                return true;
            }

            return false;
        }

        private static void MigrateAllOldArchivedProcessedFolders(string baseFolder)
        {
            var filesystem = new DirectoryInfo(baseFolder);

            // ToList takes a snapshot before moving, so renaming does not disturb the enumeration.
            filesystem.EnumerateDirectories().Where(subDirectory => subDirectory.FullName.Contains(GetProcessedFolderIdentifier())).ToList().ForEach
                (subDirectory => subDirectory.MoveTo(GetMigratedFolderName(subDirectory)));
        }

        private static string GetMigratedFolderName(DirectoryInfo processedDirectory)
        {
            if (!processedDirectory.FullName.Contains(GetProcessedFolderIdentifier()))
            {
                throw new ArgumentException(string.Format("Expected that the folder being migrated was a processed folder ({0}) but it didn't contain {1}", processedDirectory.FullName, GetProcessedFolderIdentifier()));
            }

            // Keeps everything before the first "-processed", for example
            // C:\data\run-processed-2015-3-7-9-5-1 gives C:\data\run.
            var folderPrefix = processedDirectory.FullName.Split(new string[] { GetProcessedFolderIdentifier() }, StringSplitOptions.None)[0];

            //Need to include the root '-' because the old version would have been .... + "-processed" + "-" + dateTimeInfo
            folderPrefix = string.Format("{0}{1}", folderPrefix, GetProcessedFolderIdentifier());

            // A folder ending in "-processed" has no date and is stamped with the current UTC
            // time.
            var folderSuffix = ParseLegacyFolderNameToExtractDateTime(processedDirectory);

            return GetProcessedForNewClassification(folderPrefix, folderSuffix);
        }

        private static DateTime ParseLegacyFolderNameToExtractDateTime(DirectoryInfo legeacyProcessedFolder)
        {
            //Just be extra safe in case the 'old' style would be parsed wrong.
            if (legeacyProcessedFolder.FullName.EndsWith(GetProcessedFolderIdentifier()))
            {
                //no idea what the date would have been so just return UtcNow
                return DateTime.UtcNow;
            }

            var idxOf = legeacyProcessedFolder.FullName.IndexOf(GetProcessedFolderIdentifier());

            if(idxOf < 0)
            {
                throw new ArgumentException("Unable to parse filename");
            }

            // Skips the identifier and the '-' after it, so the parse starts at the year.
            idxOf += GetProcessedFolderIdentifier().Length + 1;

            var parsedDateTime = legeacyProcessedFolder.FullName.Substring(idxOf).Split('-');

            int extraMilliIfExists = 0;

            // Accepts year-month-day-hour-minute-second with an optional seventh millisecond
            // field; any other count throws. int.Parse and the DateTime constructor throw on
            // non-numeric or out-of-range parts.
            if (parsedDateTime.Length != 6)
            {
                if(parsedDateTime.Length == 7)
                {
                    extraMilliIfExists = int.Parse(parsedDateTime[6]);
                }
                else
                {
                    throw new ArgumentException(string.Format("Unable to parse date time from processed folder {0}", legeacyProcessedFolder.FullName));
                }
            }

            var year = int.Parse(parsedDateTime[0]);
            var month = int.Parse(parsedDateTime[1]);
            var day = int.Parse(parsedDateTime[2]);

            var hour = int.Parse(parsedDateTime[3]);
            var minute = int.Parse(parsedDateTime[4]);
            var second = int.Parse(parsedDateTime[5]);

            return new DateTime(year, month, day, hour, minute, second, extraMilliIfExists);
        }

        private static string GetProcessedForNewClassification(string folderPrefix, DateTime folderSuffix)
        {
            return string.Format("{0}-{1}", folderPrefix, DateToFileSuffix(folderSuffix));
        }

        private static string DateToFileSuffix(DateTime dateTime)
        {
            // Pads every field except the year, giving for example 2015-03-07-09-05-01-007.
            return string.Format("{0}-{1:00}-{2:00}-{3:00}-{4:00}-{5:00}-{6:000}",
                                 dateTime.Year,
                                 dateTime.Month,
                                 dateTime.Day,
                                 dateTime.Hour,
                                 dateTime.Minute,
                                 dateTime.Second,
                                 dateTime.Millisecond);
        }
    }
}
