/*
 * Keeps tomography parameters attached to layers: one cache for annotation layers (area
 * parameters) and one for layer groups (group parameters), both keyed by this plugin's GUID. The
 * Get methods only pass through to those caches, while the SetUp methods copy imported values into
 * a parameter object, converting types through TomographyConverter. TomographyImportService calls
 * GetOrCreateParameters for each new layer and then the matching SetUp method.
 */
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    public class TomographyDataService : ITomographyDataService
    {
        private readonly ILayerDataCache<BatchPositionAreaParameters> positionDataCache;
        private readonly ILayerDataCache<BatchPositionGroupParameters> groupDataCache;

        public TomographyDataService()
        {
            // Both caches are created with the same plugin GUID that AreaAnnotationManager uses to
            // claim layers.
            positionDataCache = new AnnotationLayerDataCache<BatchPositionAreaParameters>(PluginGuidHolder.Guid);
            groupDataCache = new GroupLayerDataCache<BatchPositionGroupParameters>(PluginGuidHolder.Guid);
        }

        #region IBatchPositionGroupDataService Members

        public BatchPositionGroupParameters GetParameters(ILayerGroup positionGroup)
        {
            return groupDataCache.GetParameters(positionGroup);
        }

        public BatchPositionGroupParameters GetOrCreateParameters(ILayerGroup positionGroup)
        {
            return groupDataCache.GetOrCreateParameters(positionGroup);
        }

        public BatchPositionAreaParameters GetParameters(IAnnotationLayer positionLayer)
        {
            return positionDataCache.GetParameters(positionLayer);
        }

        public BatchPositionAreaParameters GetOrCreateParameters(IAnnotationLayer positionLayer)
        {
            return positionDataCache.GetOrCreateParameters(positionLayer);
        }

        public void SetUpBatchPositionGroupParameters(BatchPositionParameters sourceParameters, BatchPositionGroupParameters targetParameters)
        {
            // Properties are assigned one by one, so PropertyChanged fires once per property; an
            // exception from ConvertInstrumentMode leaves the earlier fields already set.
            targetParameters.Name = sourceParameters.Name;
            targetParameters.Comment = sourceParameters.Comment;
            targetParameters.Defocus = sourceParameters.Defocus;
            targetParameters.StagePosition = 
                TomographyConverter.ConvertPosition(sourceParameters.StagePositionX, sourceParameters.StagePositionY);
            targetParameters.BatchPositionStatus = sourceParameters.BatchPositionStatus;
            targetParameters.InstrumentMode = TomographyConverter.ConvertInstrumentMode(sourceParameters.OperatingMode);
            targetParameters.TiltAxisAngleInDegrees = sourceParameters.TiltAxisAngleInDegrees;
            targetParameters.LowDoseEnabled = sourceParameters.LowDoseEnabled;
            targetParameters.UsePhasePlate = sourceParameters.UsePhasePlate;
            targetParameters.OverviewImageName = sourceParameters.OverviewImageName;
        }

        public void SetUpBatchPositionAreaParameters(TemplateAreaParameters sourceParameters, BatchPositionAreaParameters targetParameters)
        {
            // Without both coordinates the target is left as it was, including its area type;
            // CreateArea checks the same condition first, so on the import path this branch does
            // not return early.
            if (!sourceParameters.PositionX.HasValue || !sourceParameters.PositionY.HasValue)
            {
                return;
            }

            targetParameters.RelativePosition = 
                TomographyConverter.ConvertPosition(sourceParameters.PositionX.Value, sourceParameters.PositionY.Value);
            // An area type with no case in ConvertAreaType throws here, after RelativePosition has
            // already been set.
            targetParameters.TemplateAreaType = TomographyConverter.ConvertAreaType(sourceParameters.TemplateAreaType);
        }
        #endregion
    }
}
