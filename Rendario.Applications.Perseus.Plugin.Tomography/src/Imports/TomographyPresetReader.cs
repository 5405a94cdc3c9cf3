/*
 * Reads every preset file the microscope lists for the Tem or Stem mode, deserializes each one
 * into MicroscopeSettings and hands it to a converter that builds a tile set template from it.
 * Only presets that both parse and convert are returned, keyed by file name. A file that fails
 * either step produces one warning dialog and is skipped, so bad files give a smaller or empty
 * dictionary instead of an exception. The converter is built once in the constructor and reused by
 * every read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Properties;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Common.Utils;
using Microscope = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    /// <summary>
    /// Reads the microscope's stored presets for a mode through the TEM manager and turns each into a tile set
    /// template; the presets are returned by name, so the caller may still change them in place.
    /// </summary>
    public class TomographyPresetReader : ITomographyPresetReader
    {
        private readonly ITemMicroscopeManager temMicroscopeManager;
        private readonly IDialogService dialogService;
        private readonly PresetToTemplateConverter presetToTemplateConverter;

        /// <summary>
        /// The converter is given the microscope that the manager holds at this moment. ReadPresets
        /// later asks the manager again for the microscope whose preset files it lists.
        /// </summary>
        public TomographyPresetReader(
            ITemMicroscopeManager temMicroscopeManager,
            IDialogService dialogService,
            IDialogFactoryService dialogFactoryService,
            ITileSetTemplatesService tileSetTemplatesService)
        {
            this.temMicroscopeManager = temMicroscopeManager;
            this.dialogService = dialogService;
            this.presetToTemplateConverter = new PresetToTemplateConverter(
                new TemTileSetTemplateBuilder(tileSetTemplatesService), temMicroscopeManager.Microscope);
        }

        /// <summary>
        /// Only Tem and Stem presets can be read. A preset file that cannot be parsed, or whose template cannot be
        /// made, is reported to the user and left out.
        /// </summary>
        public Dictionary<string, MicroscopeSettings> ReadPresets(Microscope.InstrumentMode mode)
        {
            // The mode is checked before any file is touched, so an unsupported mode throws
            // instead of returning an empty result.
            if (mode != Microscope.InstrumentMode.Tem && mode != Microscope.InstrumentMode.Stem)
            {
                throw new NotSupportedException(string.Format(
                    Resources.TomographyPresetImporter_ReadPresets_PresetReaderDoesNotSupportInstrumentMode, mode));
            }

            var presets = new Dictionary<string, MicroscopeSettings>();
            foreach (var presetFile in temMicroscopeManager.Microscope.GetPresetFiles(mode))
            {
                // The key is the bare file name, so "presets\Low Mag.xml" gives "Low Mag". Two
                // listed files that differ only in folder or extension get the same key.
                var presetName = Path.GetFileNameWithoutExtension(presetFile);
                MicroscopeSettings preset;
                try
                {
                    // The stream is closed as soon as deserialization ends, so the file is not
                    // held open while a dialog is shown or the converter runs.
                    using (var stream = File.OpenRead(presetFile))
                    {
                        preset = DataContractSerializer.Deserialize<MicroscopeSettings>(stream);
                    }
                }
                catch (Exception exception)
                {
                    // Any exception from opening or deserializing the file is caught here, whether
                    // the file is missing, locked or badly formed. It becomes a warning naming the
                    // file and the exception message, and the loop moves on to the next file.
                    dialogService.ShowMessage(
                        Resources.TomographyPresetImporter_IsUserOkayWithOverwrite_Warning,
                        string.Format(Resources.TomographyPresetReader_Deserialize_ErrorWhenParsingTomographyPresetFile, presetFile, exception.Message),
                        MessageDialog.ButtonPreset.OK,
                        MessageDialog.DialogIcon.Warning);
                    continue;
                }

                // A preset that parsed is still dropped when the converter reports that no
                // template could be made for it.
                if (!presetToTemplateConverter.Convert(mode, presetName, preset))
                {
                    dialogService.ShowMessage(
                        Resources.TomographyPresetImporter_IsUserOkayWithOverwrite_Warning,
                        string.Format(Resources.TomographyPresetImporter_MakeTemplatesFromPresets_TomoPresetImportNotSuccessful, presetName),
                        MessageDialog.ButtonPreset.OK,
                        MessageDialog.DialogIcon.Warning);
                    continue;
                }

                // The indexer is used rather than Add, so a later file with a duplicate name
                // replaces the earlier entry instead of throwing.
                presets[presetName] = preset;
            }

            // The result is empty when the microscope lists no files or when every file failed.
            return presets;
        }
    }
}
