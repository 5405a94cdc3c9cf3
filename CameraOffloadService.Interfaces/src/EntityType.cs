namespace CameraOffloadService.Interfaces
{
    /// <summary>
    /// Enumerates all the entity types supported by the DMP
    /// </summary>
    public enum EntityType
    {
        /// <summary>
        /// Unspecified entity type
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Session
        /// </summary>
        Session,
        /// <summary>
        /// Acquisition Run
        /// </summary>
        AcquisitionRun,
        /// <summary>
        /// Integrated Image
        /// </summary>
        IntegratedImage,
        /// <summary>
        /// Fractions File
        /// </summary>
        FractionsFile,
        /// <summary>
        /// Atlas
        /// </summary>
        Atlas,
        /// <summary>
        /// Tile
        /// </summary>
        Tile,
        /// <summary>
        /// Grid Square
        /// </summary>
        GridSquare,
        /// <summary>
        /// Foil Hole
        /// </summary>
        FoilHole,
        /// <summary>
        /// Dark Reference
        /// </summary>
        DarkReference,
        /// <summary>
        /// Gain Reference
        /// </summary>
        GainReference,
        /// <summary>
        /// EER File
        /// </summary>
        EER
    }
}
