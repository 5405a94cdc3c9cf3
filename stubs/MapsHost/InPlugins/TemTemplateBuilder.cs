// Stand-in for the TEM plug-in's tile-set template builder (Rendario.Applications.Perseus.Plugin.TEM.Manager):
// builds a template through the host's ITileSetTemplatesService and adds it there.
// Compiled into the Plugins assembly (see stubs/MapsHost/MapsHost.csproj).
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    /// <summary>What a TEM template carries besides its name.</summary>
    public class TemTemplateData
    {
        public InstrumentMode Mode { get; set; }
        public bool DefaultTileLayerProperties { get; set; }
        public ITemAcquisitionParameters AcquisitionParameters { get; set; }
    }

    public class TemTileSetTemplateBuilder : ITemTileSetTemplateBuilder
    {
        /// <summary>The TEM plug-in's GUID, the owner of the templates it builds.</summary>
        public static readonly Guid TemPluginGuid = new Guid("{9228DB87-59FE-48DB-819E-AF92F59751F5}");

        private readonly ITileSetTemplatesService tileSetTemplatesService;
        private ITileSetTemplate template;

        public TemTileSetTemplateBuilder(ITileSetTemplatesService tileSetTemplatesService)
        {
            this.tileSetTemplatesService = tileSetTemplatesService;
        }

        public ITemTileSetTemplateBuilder CreateTemplate()
        {
            template = tileSetTemplatesService.CreateTemplate(TemPluginGuid);
            template.PluginData = new TemTemplateData();
            return this;
        }

        public ITemTileSetTemplateBuilder WithBasics(string templateName, InstrumentMode mode)
        {
            template.Name = templateName;
            ((TemTemplateData)template.PluginData).Mode = mode;
            return this;
        }

        public ITemTileSetTemplateBuilder WithDefaultTileLayerProperties()
        {
            ((TemTemplateData)template.PluginData).DefaultTileLayerProperties = true;
            return this;
        }

        /// <summary>The last step: the template is complete and added to the host's templates.</summary>
        public ITemTileSetTemplateBuilder WithAcquisitionParameters(ITemAcquisitionParameters acquisitionParameters)
        {
            ((TemTemplateData)template.PluginData).AcquisitionParameters = acquisitionParameters;
            tileSetTemplatesService.AddTemplate(template);
            return this;
        }
    }
}
