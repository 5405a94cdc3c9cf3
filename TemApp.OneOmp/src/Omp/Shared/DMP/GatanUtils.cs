/*
 * Decides whether a Gatan file can be offloaded by matching the end of its name against the
 * configured file format's extension combined with a known suffix, and builds the job parameters
 * for it. IsSupportedGatanFile tries three checkers in turn (fractions, dark references, gain
 * references), and each checker tries an old K2 suffix before a K2K3 suffix. The target name swaps
 * the found suffix for a DMP suffix. The action depends on the cached DontDeleteOriginalGatanFiles
 * switch and, for references only, on a keep flag from the storage parameters. A name that matches
 * nothing yields (false, null).
 */
using CameraOffloadService.Interfaces.CameraOffloadJob;
using Core.Shared.Utilities.Extensions;
using Rendario.Applications.Common.Logging;
using Rendario.Applications.Common.Omp.Interface;
using Rendario.Applications.Common.Types;
using System;
using System.Configuration;

namespace Omp.Shared.DMP
{
    /// <summary>
    /// Sorts Gatan files by name suffix into fractions, dark references and gain references, and
    /// maps each one to its target name and offload action.
    /// </summary>
    public static class GatanUtils
    {
        private static readonly LogMessage Log = new LogMessage("TemAppCommon.OMP", typeof(GatanUtils));

        /// <summary>
        /// Each source suffix below maps to one DMP suffix. Matching ignores case, so a name that
        /// already ends in "_Fractions" plus the extension also passes the K2K3 fractions check,
        /// and its target equals its source.
        /// </summary>
        private const string K2K3FractionsPostFix = "_fractions";
        private const string DMPFractionsPostFix = "_Fractions";
        private const string OldK2DarkPostFix = "-dark-ref";
        private const string K2K3DarkPostFix = "_dark";
        private const string DMPDarkPostFix = "_DarkReference";
        private const string OldK2GainPostFix = "-gain-ref";
        private const string K2K3GainPostFix = "_gain";
        private const string DMPGainPostFix = "_GainReference";

        /// <summary>
        /// The value is cached after the first read, so later changes to app config have no effect;
        /// the setter replaces the cached value.
        /// </summary>
        private static bool? dontDeleteGatanFiles;
        public static bool DontDeleteOriginalGatanFiles
        {
            get
            {
                if (dontDeleteGatanFiles.HasValue)
                {
                    return dontDeleteGatanFiles.Value;
                }

                // A missing key or an unparsable value both give false here, so the switch is off
                // unless app config sets it.
                dontDeleteGatanFiles = GetAppSetting("DontDeleteOriginalGatanFiles", false);

                // The message is logged only on the read that loads the value from config, not on
                // later cached reads.
                if (dontDeleteGatanFiles.Value)
                {
                    Log.Developer1.Information($"Developer tweak ({nameof(DontDeleteOriginalGatanFiles)}) has been enabled.");
                }

                return dontDeleteGatanFiles.Value;
            }
            // Setting a value before the first read means app config is never read and the message
            // is never logged.
            set
            {
                dontDeleteGatanFiles = value;
            }
        }

        /// <summary>
        /// Checks if the provided fileName is a valid Gatan file name
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="dmpImageStorageParameters"></param>
        /// <returns><see cref="OffloadJobParams"/></returns>
        public static (bool isSupportedGatanFile, OffloadJobParams offloadJobParams) IsSupportedGatanFile(string fileName, IDMPImageStorageParameters dmpImageStorageParameters)
        {
            // The order matters: fractions are checked first, then dark references, then gain
            // references, and the first match wins.
            string fileExtension = dmpImageStorageParameters.FileFormat.ToFileExtension();

            // The same extension string is used by every checker below, so a file with another
            // extension matches none of them.
            var (isGatanFractionsFile, fractionsOffloadJobParams) = IsFractionsFile(fileName, fileExtension);

            if (isGatanFractionsFile)
            {
                return (isGatanFractionsFile, fractionsOffloadJobParams);
            }

            var (isGatanDarkReferenceFile, darkReferenceOffloadJobParams) = IsDarkReferenceFile(fileName, fileExtension, dmpImageStorageParameters.StoreDarkReferenceImage);

            if (isGatanDarkReferenceFile)
            {
                return (isGatanDarkReferenceFile, darkReferenceOffloadJobParams);
            }

            var (isGatanGainReferenceFile, gainReferenceOffloadJobParams) = IsGainReferenceFile(fileName, fileExtension, dmpImageStorageParameters.StoreGainReferenceImage);

            if (isGatanGainReferenceFile)
            {
                return (isGatanGainReferenceFile, gainReferenceOffloadJobParams);
            }

            // Callers must check the flag before using the parameters, which are null here.
            return (false, null);
        }

        private static (bool isGatanFractionsFile, OffloadJobParams fractionsOffloadJobParams) IsFractionsFile(string fileName, string fileExtension)
        {
            // The old style is matched only by a trailing "-number", for example "img-12.tif", so
            // a name such as "x_dark-3.tif" would be taken as fractions.
            var (isGatanOldK2FractionsFile, oldK2FractionsOffloadJobParams) = IsOldK2FractionsFile(fileName, fileExtension);

            if (isGatanOldK2FractionsFile)
            {
                return (isGatanOldK2FractionsFile, oldK2FractionsOffloadJobParams);
            }

            // Reached only when the name has no trailing "-number", so the K2K3 suffix is the
            // fallback.
            var (isGatanK2K3FractionsFile, k2k3fractionsOffloadJobParams) = IsK2K3FractionsFile(fileName, fileExtension);

            if (isGatanK2K3FractionsFile)
            {
                return (isGatanK2K3FractionsFile, k2k3fractionsOffloadJobParams);
            }

            return (false, null);
        }

        private static (bool isGatanOldK2FractionsFile, OffloadJobParams fractionsOffloadJobParams) IsOldK2FractionsFile(string fileName, string fileExtension)
        {
            if (fileName.EndsWith(fileExtension, StringComparison.OrdinalIgnoreCase) == false)
            {
                return (false, null);
            }

            // This strips any directory and the last extension. For example "C:\d\img-12.tif"
            // gives "img-12".
            var fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileName);

            // A bare extension such as ".tif" leaves an empty name, which is rejected here.
            if (string.IsNullOrEmpty(fileNameWithoutExtension))
            {
                return (false, null);
            }

            // Only the yes or no answer is used; the parsed digits are ignored.
            var (endsWithDashAndNumber, _) = EndsWithDashAndNumber(fileNameWithoutExtension);

            if (!endsWithDashAndNumber)
            {
                return (false, null);
            }

            // This replaces every occurrence of the extension text, not only the trailing one.
            // Example: "a-1.tif" becomes "a-1_Fractions.tif".
            string dmpFileName = fileName.Replace($"{fileExtension}", $"{DMPFractionsPostFix}{fileExtension}", StringComparison.OrdinalIgnoreCase);

            // Fractions are never skipped or deleted: the action is Register when the switch is on
            // and Move otherwise, with no keep flag involved.
            OffloadJobParams offloadJobParams = new OffloadJobParams()
            {
                Source = fileName,
                Target = dmpFileName,
                AcquisitionImageType = AcquisitionImageType.Source_TFS,
                OffloadAction = DontDeleteOriginalGatanFiles ? CameraOffloadJobAction.Register : CameraOffloadJobAction.Move
            };

            return (true, offloadJobParams);
        }

        private static (bool isGatanK2K3FractionsFile, OffloadJobParams fractionsOffloadJobParams) IsK2K3FractionsFile(string fileName, string fileExtension)
        {
            // The suffix must sit directly before the extension at the end of the name, so
            // "b_fractions_x.tif" does not match.
            if (fileName.EndsWith($"{K2K3FractionsPostFix}{fileExtension}", StringComparison.OrdinalIgnoreCase) == false)
            {
                return (false, null);
            }

            // Example: "b_fractions.tif" becomes "b_Fractions.tif".
            string dmpFileName = fileName.Replace($"{K2K3FractionsPostFix}{fileExtension}", $"{DMPFractionsPostFix}{fileExtension}", StringComparison.OrdinalIgnoreCase);

            OffloadJobParams offloadJobParams = new OffloadJobParams()
            {
                Source = fileName,
                Target = dmpFileName,
                AcquisitionImageType = AcquisitionImageType.Source_TFS,
                OffloadAction = DontDeleteOriginalGatanFiles ? CameraOffloadJobAction.Register : CameraOffloadJobAction.Move
            };

            return (true, offloadJobParams);
        }

        private static (bool isGatanDarkReferenceFile, OffloadJobParams darkReferenceOffloadJobParams) IsDarkReferenceFile(string fileName, string fileExtension, bool keepFile)
        {
            // keepFile comes from StoreDarkReferenceImage, which IsSupportedGatanFile passes in.
            var (isGatanOldK2DarkReferenceFile, oldK2DarkReferenceOffloadJobParams) = IsReferenceFile(fileName, fileExtension, OldK2DarkPostFix, DMPDarkPostFix, AcquisitionImageType.DarkReference, keepFile);

            if (isGatanOldK2DarkReferenceFile)
            {
                return (isGatanOldK2DarkReferenceFile, oldK2DarkReferenceOffloadJobParams);
            }

            // OldK2 suffixes are checked before the K2K3 suffixes for both kinds of reference.
            var (isGatanK2K3DarkReferenceFile, k2k3DarkReferenceOffloadJobParams) = IsReferenceFile(fileName, fileExtension, K2K3DarkPostFix, DMPDarkPostFix, AcquisitionImageType.DarkReference, keepFile);

            if (isGatanK2K3DarkReferenceFile)
            {
                return (isGatanK2K3DarkReferenceFile, k2k3DarkReferenceOffloadJobParams);
            }

            return (false, null);
        }

        private static (bool isGatanGainReferenceFile, OffloadJobParams gainReferenceOffloadJobParams) IsGainReferenceFile(string fileName, string fileExtension, bool keepFile)
        {
            // keepFile here comes from StoreGainReferenceImage instead of the dark flag.
            var (isGatanOldK2GainReferenceFile, oldK2GainReferenceOffloadJobParams) = IsReferenceFile(fileName, fileExtension, OldK2GainPostFix, DMPGainPostFix, AcquisitionImageType.GainReference, keepFile);

            if (isGatanOldK2GainReferenceFile)
            {
                return (isGatanOldK2GainReferenceFile, oldK2GainReferenceOffloadJobParams);
            }

            var (isGatanK2K3GainReferenceFile, k2k3GainReferenceOffloadJobParams) = IsReferenceFile(fileName, fileExtension, K2K3GainPostFix, DMPGainPostFix, AcquisitionImageType.GainReference, keepFile);

            if (isGatanK2K3GainReferenceFile)
            {
                return (isGatanK2K3GainReferenceFile, k2k3GainReferenceOffloadJobParams);
            }

            return (false, null);
        }

        /// <summary>
        /// All four reference checks share this helper. Only the suffix pair and the image type
        /// differ between them.
        /// </summary>
        private static (bool isGatanReferenceFile, OffloadJobParams gainReferenceOffloadJobParams) IsReferenceFile(string fileName, string fileExtension, string sourcePostFix, string targetPostFix, AcquisitionImageType acquisitionImageType, bool keepFile)
        {
            if (fileName.EndsWith($"{sourcePostFix}{fileExtension}", StringComparison.OrdinalIgnoreCase) == false)
            {
                return (false, null);
            }

            // As with old K2 fractions, Replace rewrites every occurrence of suffix plus
            // extension, not only the last one. Example: "a_gain.tif" becomes
            // "a_GainReference.tif".
            string dmpFileName = fileName.Replace($"{sourcePostFix}{fileExtension}", $"{targetPostFix}{fileExtension}", StringComparison.OrdinalIgnoreCase);

            // OffloadAction is not set here. The branch below either sets it or marks the file as
            // skipped.
            var offloadJobParams = new OffloadJobParams()
            {
                Source = fileName,
                Target = dmpFileName,
                AcquisitionImageType = acquisitionImageType
            };

            // Result table: tweak on and keep gives Register; tweak on and not keep gives Skip;
            // tweak off and keep gives Move; tweak off and not keep gives Delete.
            if (DontDeleteOriginalGatanFiles)
            {
                if (keepFile)
                {
                    offloadJobParams.OffloadAction = CameraOffloadJobAction.Register;
                }
                else
                {
                    // OffloadAction keeps its default value in this case. OffloadGatanFiles checks
                    // SkipFile and schedules no job for the file.
                    offloadJobParams.SkipFile = true;
                }
            }
            else
            {
                offloadJobParams.OffloadAction = keepFile ? CameraOffloadJobAction.Move : CameraOffloadJobAction.Delete;
            }

            return (true, offloadJobParams);
        }

        /// <summary>
        /// Traced examples: "img-12" gives (true, "12"), "img" gives (false, ""), "img-" gives
        /// (false, "") at the empty check, and "img-x" gives (false, "x").
        /// </summary>
        private static (bool endsWithDashAndNumber, string numberAsString) EndsWithDashAndNumber(string fileNameWithoutExtension)
        {
            // Only the last dash counts; for example "a-b-7" yields "7".
            var lastIndexOf = fileNameWithoutExtension.LastIndexOf('-');

            if (lastIndexOf == -1)
            {
                return (false, string.Empty);
            }

            string numberAsString = fileNameWithoutExtension.Substring(lastIndexOf + 1);

            if (string.IsNullOrEmpty(numberAsString))
            {
                return (false, string.Empty);
            }

            // int.TryParse accepts a leading sign and surrounding spaces, and it fails for values
            // beyond int range, such as "99999999999".
            bool parsable = int.TryParse(numberAsString, out _);
            return (parsable, numberAsString);
        }

        /// <summary>
        /// The raw setting is a string, and Convert.ChangeType turns it into T. For example "true"
        /// or "False" both parse for bool.
        /// </summary>
        private static T GetAppSetting<T>(string key, T defaultValue)
        {
            try
            {
                // The indexer returns null for a key that is not present, which the check below
                // turns into the default.
                var appSetting = ConfigurationManager.AppSettings[key];

                if (appSetting == null)
                {
                    return defaultValue;
                }

                // An unparsable value such as "yes" for a bool makes ChangeType throw, and the
                // default is returned instead.
                return (T)Convert.ChangeType(appSetting, typeof(T));
            }
            catch
            {
                // The same fallback covers any error from reading the config section itself, not
                // only conversion errors.
                return defaultValue;
            }
        }
    }
}
