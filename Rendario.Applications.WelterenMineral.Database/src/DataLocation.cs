using System;
using System.IO;

namespace Rendario.Applications.WelterenMineral.Database
{
    /// <summary>
    /// Builds the database file path for a run and finds the reference database folder.
    /// </summary>
    public class DataLocation
    {
        private string _dbFile;
        
        public void Update(string folder, string id)
        {
            // For example, folder "D:\Runs" and id "S12" give "D:\Runs\S12.db". An id that already
            // has an extension has it replaced.
            _dbFile = Path.Combine(folder, Path.ChangeExtension(id, "db"));
        }

        public string DbFile
        {
            get { return _dbFile; }
        }

        public static string ReferenceDbFolder
        {
            get
            {
                // This path is relative to the current working directory, not the executable, so
                // the result depends on where the process was started.
                var sourceRecipeDbFolder = Path.GetFullPath(Path.Combine("Resources"));

                // When a local "Resources" folder exists, it is used as is and nothing is copied.
                if (!Directory.Exists(sourceRecipeDbFolder))
                {
                    // Mineral Reference stores its main database in a program data folder, for several reasons
                    // 1) When this system is installed on the C, installation needs admin access. This system is constantly getting updated by this enterprise
                    //    product. Having to be installed using admin access is a pain to the user
                    // 2) The database requires Read Write Access to Disk whilst the program is running
                    // 3) The database must survive the uninstall of this application. Program data folder is a natural incremental container 
                    CopyDbFromPreviousVersion();
                    // Only the major and minor numbers name the folder, so builds that differ only
                    // in build or revision share one database.
                    var currentVersion = typeof (DataLocation).Assembly.GetName().Version;
                    sourceRecipeDbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel Scientific", string.Format("Mineral Reference {0}.{1}", currentVersion.Major, currentVersion.Minor));
                }
                return sourceRecipeDbFolder;                
            }
        }

        /// <summary>
        /// When the program data folder of the current version holds no reference database yet, 
        /// copies the one from the nearest previous minor version, or else from the legacy location.
        /// </summary>
        private static void CopyDbFromPreviousVersion()
        {
            var currentVersion = typeof(DataLocation).Assembly.GetName().Version;
            
            var currentStdFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel Scientific", string.Format("Mineral Reference {0}.{1}", currentVersion.Major, currentVersion.Minor));
            var currentMreDbFile1 = Path.Combine(currentStdFileName, "MineralReferenceStandardModified.db");
            

            // An existing database for this version is never overwritten. The copy runs only the
            // first time a version starts.
            if (!File.Exists(currentMreDbFile1))
            {
                Directory.CreateDirectory(currentStdFileName);
                // look above in previous neighbour minor versions of MRE
                for (var minorVersion = currentVersion.Minor - 1; minorVersion >= 14; minorVersion--)
                {
                    var previousFileName = string.Format("Mineral Reference {0}.{1}", currentVersion.Major, minorVersion);
                    var previousStdFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel Scientific", previousFileName);
                    // Versions below 15 kept the unmodified file name, so version 14 is read from
                    // "MineralReferenceStandard.db".
                    var previousFileName2 = minorVersion < 15 ? "MineralReferenceStandard.db" : "MineralReferenceStandardModified.db";
                    var previousDbFile = Path.Combine(previousStdFileName, previousFileName2);

                    if (File.Exists(previousDbFile))
                    {
                        File.Copy(previousDbFile, currentMreDbFile1, true);
                        return;
                    }
                }
                // look in the ancient I-set related updates versions of MRE
                var previousMreFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENDARIO", "Mineral Reference", "MineralReferenceStandard.db");
                // When no source is found anywhere, the folder is left empty and the database is
                // created later by the caller.
                if (File.Exists(previousMreFile))
                {
                    File.Copy(previousMreFile, currentMreDbFile1, true);
                    return;
                }
            }
        }
        public static string GetReferenceDbFilePath()
        {
            // The file name follows the same "Resources" check as the folder, so the file is
            // paired with the matching folder.
            var sourceRecipeDbFolder = Directory.Exists(Path.GetFullPath(Path.Combine("Resources"))) ? "MineralReferenceStandard.db" : "MineralReferenceStandardModified.db";
            return Path.Combine(ReferenceDbFolder, sourceRecipeDbFolder);
        }
    }
}
