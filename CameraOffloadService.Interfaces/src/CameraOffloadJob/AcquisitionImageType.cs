using System.ComponentModel;

namespace CameraOffloadService.Interfaces.CameraOffloadJob
{
    /// <summary>
    /// Enumerates the supported acquisition image types
    /// </summary>
    public enum AcquisitionImageType
    {
        /// <summary>
        /// Unspecified image type
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Fractions file
        /// </summary>
        [Description("Fractions")]
        [EntityType(EntityType.FractionsFile)]
        Source_TFS,

        /// <summary>
        /// Integrated image
        /// </summary>
        [Description("Integrated")]
        [EntityType(EntityType.IntegratedImage)]
        IntegratedImage,

        /// <summary>
        /// Atlas
        /// </summary>
        [Description("Atlas")]
        [EntityType(EntityType.Atlas)]
        Atlas,

        /// <summary>
        /// Tile
        /// </summary>
        [Description("Tile")]
        [EntityType(EntityType.Tile)]
        Tile,

        /// <summary>
        /// Grid square
        /// </summary>
        [Description("GridSquare")]
        [EntityType(EntityType.GridSquare)]
        GridSquare,

        /// <summary>
        /// Foil hole
        /// </summary>
        [Description("FoilHole")]
        [EntityType(EntityType.FoilHole)]
        FoilHole,

        /// <summary>
        /// Dark reference
        /// </summary>
        [Description("DarkReference")]
        [EntityType(EntityType.DarkReference)]
        DarkReference,

        /// <summary>
        /// Gain reference
        /// </summary>
        [Description("GainReference")]
        [EntityType(EntityType.GainReference)]
        GainReference,
        /// <summary>
        /// EER (Electron Event Representation)
        /// </summary>
        [Description("EER")]
        [EntityType(EntityType.EER)]
        Source_TFS_EER
    }
}
