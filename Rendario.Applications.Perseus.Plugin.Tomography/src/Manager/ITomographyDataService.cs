/*
 * Attaches tomography parameter objects to layer groups (one per batch position) and to annotation
 * layers (one per template area), and fills them from imported data.
 */
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    public interface ITomographyDataService
    {
        #region IBatchPositionGroupDataService members
        BatchPositionGroupParameters GetParameters(ILayerGroup positionGroup);
        BatchPositionGroupParameters GetOrCreateParameters(ILayerGroup positionGroup);
        /// <summary>
        /// Copies source values into an existing target instead of returning a new object, so the
        /// target should come from GetOrCreateParameters first.
        /// </summary>
        void SetUpBatchPositionGroupParameters(BatchPositionParameters sourceParameters, BatchPositionGroupParameters targetParameters);
        #endregion

        #region IBatchPositionDataService members
        BatchPositionAreaParameters GetParameters(IAnnotationLayer positionLayer);
        BatchPositionAreaParameters GetOrCreateParameters(IAnnotationLayer positionLayer);
        void SetUpBatchPositionAreaParameters(TemplateAreaParameters sourceParameters, BatchPositionAreaParameters targetParameters);
        #endregion
    }
}
