/*
 * Imports batch positions into the layer tree: a serialized list is read from a stream, one layer
 * group is created under a common parent for each position, and up to four area annotation layers
 * are created inside each group. Each group and area layer gets its parameter object from
 * ITomographyDataService, which also fills it from the imported values. Area layers are placed at
 * the stage position plus the area's relative offset, while the parameters keep the relative
 * offset. Preset import is delegated to TomographyPresetImporter, built in the constructor.
 */
using System;
using System.Drawing;
using System.IO;

using Maps.Plugins.Interfaces;
using Maps.Plugins.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Common.Utils;
using Microscope = Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction;
using Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Imports;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Tomography.Plugin.Manager
{
    public class TomographyImportService : ITomographyImportService
    {
        private readonly ITomographyPresetImporter tomographyPresetImporter;
        private readonly ILayersManagerService layersManagerService;
        private readonly ITomographyDataService tomographyDataService;

        public TomographyImportService(
            TEM.Manager.ITemMicroscopeManager temMicroscopeManager,
            IDialogService dialogService,
            IDialogFactoryService dialogFactoryService,
            ITileSetTemplatesService tileSetTemplatesService,
            ILayersManagerService layersManagerService,
            ITomographyDataService tomographyDataService)
        {
            tomographyPresetImporter = new TomographyPresetImporter(
                temMicroscopeManager, dialogService, dialogFactoryService, tileSetTemplatesService);

            this.layersManagerService = layersManagerService;
            this.tomographyDataService = tomographyDataService;
        }

        public void ImportPresets()
        {
            tomographyPresetImporter.ImportPresetsForSupportedModes();
        }

        /// <summary>
        /// The file is opened read-only and closed by the using block once the stream import
        /// returns or throws.
        /// </summary>
        public void ImportBatchPositions(string fileName)
        {
            using (var inputFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                ImportBatchPositions(inputFileStream);
            }
        }

        public void ImportBatchPositions(Stream stream)
        {
            var batchPositionsList = DataContractSerializer.Deserialize<BatchPositionsList>(stream);

            var batchPositions = batchPositionsList.BatchPositions;
            // A list without BatchPositions ends the import before any layer is created, so no
            // empty parent group is left behind.
            if (batchPositions == null)
            {
                return;
            }

            // All position groups of this import are created under this one group.
            var layerGroup = layersManagerService.CreateLayerGroup("Tomography Batch Positions", null);
            // One manager per area kind, so the colors map as: condition red, focus blue, tracking
            // yellow, exposure green.
            var conditionAreaManager = new AreaAnnotationManager(Color.Red);
            var focusAreaManager = new AreaAnnotationManager(Color.Blue);
            var refineImageAreaManager = new AreaAnnotationManager(Color.Yellow);
            var groupAreaManager = new AreaAnnotationManager(Color.Green);

            // Visualize batch positions in export order (bottom to top)
            batchPositions.Reverse();

            foreach (var batchPosition in batchPositions)
            {
                var positionGroupLayer = layersManagerService.CreateLayerGroup(batchPosition.Name, layerGroup);
                var positionGroup = tomographyDataService.GetOrCreateParameters(positionGroupLayer);
                tomographyDataService.SetUpBatchPositionGroupParameters(batchPosition, positionGroup);

                // areas on batchposition group in tomo 4.15
                // exportname = Set_A001_Position_01
                // C = Conditions,F = Focus,T = Tracking,E=Exposure area corespond to exportname
                string positionExportName = batchPosition.Name.Substring(batchPosition.Name.IndexOf("_") + 1);
                // Name traced from the example above: IndexOf finds the first underscore at index
                // 3, Substring(4) gives "A001_Position_01", so this area is "CA001_Position_01".
                // With no underscore IndexOf returns -1 and the whole name is kept. The condition
                // area is shown only when the position uses the phase plate.
                CreateArea("C" + positionExportName, positionGroupLayer, conditionAreaManager, 
                    batchPosition.StagePositionX, batchPosition.StagePositionY,
                    batchPosition.ConditionTemplateAreaParameters, batchPosition.UsePhasePlate);
                CreateArea("F" + positionExportName, positionGroupLayer, focusAreaManager,
                    batchPosition.StagePositionX, batchPosition.StagePositionY,
                    batchPosition.FocusTemplateAreaParameters);
                CreateArea("T" + positionExportName, positionGroupLayer, refineImageAreaManager, 
                    batchPosition.StagePositionX, batchPosition.StagePositionY,
                    batchPosition.TrackingTemplateAreaParameters);
                CreateArea("E" + positionExportName, positionGroupLayer, groupAreaManager, 
                    batchPosition.StagePositionX, batchPosition.StagePositionY,
                    batchPosition.ExposureTemplateAreaParameters);
            }
        }

        private void CreateArea(
            string areaName,
            ILayerGroup layerGroup,
            IAnnotationManager annotationManager,
            double stageX,
            double stageY,
            TemplateAreaParameters areaParameters,
            bool isVisible = true)
        {
            // Areas missing either relative coordinate are skipped entirely: no layer and no
            // parameters are created.
            if (!areaParameters.PositionX.HasValue || !areaParameters.PositionY.HasValue)
            {
                return;
            }

            // Worked example: stage X 0.0001 and relative X 0.000002 give an absolute X of
            // 0.000102, passed to Length.FromMeters.
            var conditionAreaPosition = CalculateAbsolutePosition(
                stageX,
                stageY,
                areaParameters.PositionX.Value,
                areaParameters.PositionY.Value);

            // Rotation and both sizes are left empty; only the name, the position and the
            // annotation manager, which sets the color, vary between areas.
            var conditionArea = layersManagerService.CreateAnnotationLayer(
                areaName, layerGroup, conditionAreaPosition, Angle.Empty, Length.Empty, Length.Empty, 
                annotationManager, false, true, false, false);
            // Visibility is assigned after the layer is created, from the caller's flag.
            conditionArea.Visible = isVisible;

            // Parameters store the relative offset and area type, unlike the layer, which holds
            // the absolute position.
            var conditionAreaParameters = tomographyDataService.GetOrCreateParameters(conditionArea);
            tomographyDataService.SetUpBatchPositionAreaParameters(areaParameters, conditionAreaParameters);
        }

        private static Position CalculateAbsolutePosition(
            double absX,
            double absY,
            double relX,
            double relY)
        {
            // Plain sum per axis; no rotation by the tilt axis angle is applied.
            return new Position(Length.FromMeters(absX + relX), Length.FromMeters(absY + relY));
        }
    }
}
