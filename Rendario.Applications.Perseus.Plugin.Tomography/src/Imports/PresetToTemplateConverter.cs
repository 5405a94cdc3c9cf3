/*
 * Turns a microscope preset into a tile-set template for one instrument mode. Acquisition
 * parameters are first set to defaults for the mode and then derived from the preset and the
 * microscope. The template builder is only driven when that derivation reports it is complete, and
 * Convert returns whether the template was built.
 */
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Common.Services;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports
{
    internal class PresetToTemplateConverter
    {
        private readonly ITemAcquisitionParametersFactory acqParamsFactory;
        private readonly ITemTileSetTemplateBuilder templateBuilder;
        private readonly IMicroscope microscope;

        public PresetToTemplateConverter(ITemTileSetTemplateBuilder templateBuilder, IMicroscope microscope)
        {
            this.templateBuilder = templateBuilder;
            this.microscope = microscope;
            // The factory is created here rather than passed in, so only the builder and the
            // microscope come from the caller.
            this.acqParamsFactory = new TemAcquisitionParametersFactory();
        }

        public bool Convert(InstrumentMode mode, string templateName, MicroscopeSettings preset)
        {
            bool isComplete;
            var acqParams = this.acqParamsFactory
                .Create(mode)
                .SetDefaults()
                .DeriveValuesFrom(preset, this.microscope, out isComplete);

            // If the preset cannot supply every needed value, no template is started and false is
            // returned.
            if (!isComplete)
            {
                return false;
            }

            this.templateBuilder
                .CreateTemplate()
                .WithBasics(templateName, mode)
                .WithDefaultTileLayerProperties()
                .WithAcquisitionParameters(acqParams);

            return true;
        }
    }
}
