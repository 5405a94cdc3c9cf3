/*
 * Reads the presets available for one instrument mode, returned as settings keyed by name;
 * TomographyPresetImporter calls it once per supported mode.
 */
using System.Collections.Generic;
using Rendario.Applications.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Microscope = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    public interface ITomographyPresetReader
    {
        Dictionary<string, MicroscopeSettings> ReadPresets(Microscope.InstrumentMode mode);
    }
}
