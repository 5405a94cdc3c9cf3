/*
 * Imports tomography presets: the reader is asked for the presets of each supported mode, and
 * every returned settings object then gets its magnification index set to the same fixed value.
 * The reader is built in the constructor from the services passed in, so the importer owns it.
 */
using System.Collections.Generic;
using System.Linq;

using Rendario.Applications.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Services;
using Microscope = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    public interface ITomographyPresetImporter
    {
        void ImportPresetsForSupportedModes();
    }

    public class TomographyPresetImporter : ITomographyPresetImporter
    {
        private readonly ITomographyPresetReader tomographyPresetReader;
        /// <summary>
        /// Only these modes are read; Eftem is not requested here.
        /// </summary>
        private readonly Microscope.InstrumentMode[] supportedModes = { Microscope.InstrumentMode.Tem, Microscope.InstrumentMode.Stem };

        private readonly int defaultMagIndex = 2;

        public TomographyPresetImporter(
            ITemMicroscopeManager temMicroscopeManager,
            IDialogService dialogService,
            IDialogFactoryService dialogFactoryService,
            ITileSetTemplatesService tileSetTemplatesService)
        {
            tomographyPresetReader = new TomographyPresetReader(
                temMicroscopeManager, dialogService, dialogFactoryService, tileSetTemplatesService);
        }

        public void ImportPresetsForSupportedModes()
        {
            // ToArray makes the reader calls for all modes finish before any magnification is
            // changed.
            var presetCollections = supportedModes.Select(mode => tomographyPresetReader.ReadPresets(mode)).ToArray();
            ApplyToAllPresets(presetCollections);
        }

        /// <summary>
        /// Nested walk over modes and then presets; an empty dictionary simply contributes nothing.
        /// </summary>
        private void ApplyToAllPresets(IEnumerable<Dictionary<string, MicroscopeSettings>> presetCollections)
        {
            foreach (var presetCollection in presetCollections)
            {
                foreach (var preset in presetCollection)
                {
                    var microscopeSettings = preset.Value;
                    // Changes the settings object returned by the reader in place; the dictionary
                    // key is not used.
                    microscopeSettings.Magnification.MagnificationIndex = defaultMagIndex;
                }
            }
        }
    }

}
