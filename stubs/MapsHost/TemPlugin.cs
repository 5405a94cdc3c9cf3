// Stand-in for the TEM plug-in's manager library (Rendario.Applications.Perseus.Plugin.TEM.Manager), which the
// Tomography plug-in is a child of: the microscope manager (connected or not), the microscope's preset store
// (one DataContract XML file per preset under <PresetFolder>/<Mode>/), the acquisition-parameter factory, the
// tile-set template builder's interface and the app-settings helper.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Rendario.Applications.Common.Services;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Common.Services
{
    /// <summary>The microscope settings a preset holds.</summary>
    [DataContract(Namespace = "")]
    public class MicroscopeSettings
    {
        [DataMember] public MagnificationSettings Magnification { get; set; }
        [DataMember] public double? SpotSize { get; set; }
        [DataMember] public double? Defocus { get; set; }
    }

    [DataContract(Namespace = "")]
    public class MagnificationSettings
    {
        [DataMember] public int MagnificationIndex { get; set; }
        [DataMember] public double? Magnification { get; set; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    public enum InstrumentMode
    {
        Tem,
        Eftem,
        Stem
    }

    public interface IMicroscope
    {
        /// <summary>The files of the microscope's stored presets for a mode.</summary>
        IEnumerable<string> GetPresetFiles(InstrumentMode mode);
    }

    /// <summary>A microscope whose presets are stored in a folder (one subfolder per mode).</summary>
    public class Microscope : IMicroscope
    {
        public Microscope(string presetFolder)
        {
            PresetFolder = presetFolder;
        }

        public string PresetFolder { get; }

        public IEnumerable<string> GetPresetFiles(InstrumentMode mode)
        {
            var folder = Path.Combine(PresetFolder, mode.ToString());
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").OrderBy(f => f).ToList() : new List<string>();
        }
    }
}

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface ITemMicroscopeManager
    {
        bool IsConnected { get; }
        IMicroscope Microscope { get; }
    }

    public class TemMicroscopeManager : ITemMicroscopeManager
    {
        public TemMicroscopeManager(IMicroscope microscope, bool isConnected)
        {
            Microscope = microscope;
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
        public IMicroscope Microscope { get; }
    }

    public interface ITemAcquisitionParameters
    {
        InstrumentMode Mode { get; }
        ITemAcquisitionParameters SetDefaults();
        ITemAcquisitionParameters DeriveValuesFrom(MicroscopeSettings preset, IMicroscope microscope, out bool isComplete);
    }

    public interface ITemAcquisitionParametersFactory
    {
        ITemAcquisitionParameters Create(InstrumentMode mode);
    }

    /// <summary>Acquisition parameters for one mode; they keep the preset they were derived from.</summary>
    public class TemAcquisitionParameters : ITemAcquisitionParameters
    {
        public TemAcquisitionParameters(InstrumentMode mode)
        {
            Mode = mode;
        }

        public InstrumentMode Mode { get; }
        public double SpotSize { get; set; }
        public double Defocus { get; set; }
        public MicroscopeSettings Preset { get; private set; }

        public ITemAcquisitionParameters SetDefaults()
        {
            SpotSize = 1;
            Defocus = 0;
            return this;
        }

        /// <summary>Complete when the preset names a magnification.</summary>
        public ITemAcquisitionParameters DeriveValuesFrom(MicroscopeSettings preset, IMicroscope microscope, out bool isComplete)
        {
            Preset = preset;
            if (preset.SpotSize.HasValue) SpotSize = preset.SpotSize.Value;
            if (preset.Defocus.HasValue) Defocus = preset.Defocus.Value;
            isComplete = preset.Magnification != null;
            return this;
        }
    }

    public class TemAcquisitionParametersFactory : ITemAcquisitionParametersFactory
    {
        public ITemAcquisitionParameters Create(InstrumentMode mode)
        {
            return new TemAcquisitionParameters(mode);
        }
    }

    public interface ITemTileSetTemplateBuilder
    {
        ITemTileSetTemplateBuilder CreateTemplate();
        ITemTileSetTemplateBuilder WithBasics(string templateName, InstrumentMode mode);
        ITemTileSetTemplateBuilder WithDefaultTileLayerProperties();
        ITemTileSetTemplateBuilder WithAcquisitionParameters(ITemAcquisitionParameters acquisitionParameters);
    }
}

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.Helper
{
    public static class AppSettingsHelper
    {
        public static bool GetFromAppSettingsWithFallback(AppSettingsSection appSettings, string name, bool fallback)
        {
            var element = appSettings?.Settings[name];
            return element != null && bool.TryParse(element.Value, out var value) ? value : fallback;
        }
    }
}
