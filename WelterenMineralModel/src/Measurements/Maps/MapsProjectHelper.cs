using System;
using System.IO;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.Database;

namespace WelterenMineralModel.Measurements.Maps
{
    /// <summary>
    /// Finds a tile layer's X-ray data in a Maps project: the X-ray file in the layer's data folder.
    /// </summary>
    public class MapsProjectHelper : IMapsProjectHelper
    {
        private readonly IXRayDbContextFactoryFactory _dbContextFactoryFactory;

        public MapsProjectHelper(IXRayDbContextFactoryFactory dbContextFactoryFactory)
        {
            _dbContextFactoryFactory = dbContextFactoryFactory;
        }

        public bool XrayDataExistsForLayer(Guid guid, string projectPath)
        {
            var dataFolder = MapsDataSource.GetDataFolder(projectPath, guid.ToString(), _dbContextFactoryFactory);
            return File.Exists(Path.Combine(dataFolder, "XRayData.isdx"));
        }
    }
}
