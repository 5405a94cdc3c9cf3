/*
 * Builds a maps measurement data source for one tile set in a project folder. It reads the project
 * info from the folder, finds the display name of the layer whose Guid matches the tile set id,
 * and passes both names and a context factory-factory from the service locator to a
 * MapsDataSource, which is initialized before it is returned.
 */
using System;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Measurements;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Measurements.Maps
{
    public class MapsDataSourceFactory : IDataSourceFactory
    {
        public IMeasurementDataSource Create(string folder, Guid tilesetId, string projectname)
        {
            var folderCapture = folder;
            var dbConnectionFactoryFactory = CommonServiceLocator.ServiceLocator.Current.GetInstance<IXRayDbContextFactoryFactory>();
            var mapsProjectInfo = MapsProjectInfo.Create(folderCapture);
            var tileLayers = mapsProjectInfo.GetEdsLayers();

            //this locates the layer of the tile set and determines what its display name is.
            var tileLayerGroupIdDisplayName = tileLayers.ToList().FirstOrDefault(layer => layer.Guid == tilesetId)?.FriendlyName;

            // The layer display name is null when no layer has the tile set's Guid, and it is
            // passed on unchanged.
            var dataSource = new MapsDataSource(folderCapture, 
                tilesetId, 
                mapsProjectInfo.DisplayName,
                tileLayerGroupIdDisplayName,
                dbConnectionFactoryFactory);

            dataSource.Initialize();

            return dataSource;
        }
    }
}
