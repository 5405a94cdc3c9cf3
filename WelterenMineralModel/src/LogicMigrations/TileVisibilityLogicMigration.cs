/*
 * Fills the tile-visibility data once by deserializing the first tileset's stored stitch
 * information and handing it to SetStitchInformation. Nothing happens when there is no tileset, no
 * stored stitch information, or visibility rows already exist.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Newtonsoft.Json;
using System.Linq;

namespace WelterenMineralModel.LogicMigrations
{
    public sealed class TileVisibilityLogicMigration
    {
        private readonly IXRayDbContext _dbContext;
        /// <summary>
        /// TypeNameHandling.Auto lets type names in the JSON choose concrete types, and
        /// StitchInformationBinder decides how those names are resolved.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.Indented, SerializationBinder = new StitchInformationBinder() };

        public TileVisibilityLogicMigration(IXRayDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Any existing AcquisitionTilePartVisible row marks the migration as done.
        /// </summary>
        private bool IsLogicMigrationAlreadyComputed => _dbContext.GetRowCount<AcquisitionTilePartVisible>(null) > 0;

        public void ComputeTileVibility()
        {
            TileSet tileset = _dbContext.TileSets.FirstOrDefault();

            // Checked before the row count, so an empty tileset table costs no count query.
            if (tileset == null || tileset.StitchInformationStore == null) return;

            if (IsLogicMigrationAlreadyComputed) return;

            var tileSetStitchInformation = JsonConvert.DeserializeObject<StitchInformation>(tileset.StitchInformationStore, SerializerSettings);
            _dbContext.SetStitchInformation(tileset, tileSetStitchInformation);
        }
    }
}
