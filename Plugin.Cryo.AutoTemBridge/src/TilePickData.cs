/*
 * Bundles one pick on a tile layer: the layer, the tile's row and column, a normalized position
 * and the image metadata, all set in the constructor and read-only afterwards.
 */
using Rendario.Common.Metadata;
using Maps.Plugins.Interfaces;

namespace Plugin.Cryo.AutoTemBridge.Service
{
    internal class TilePickData
    {
        public TilePickData(ITileLayer tileLayer, int row, int column, double normXPos, double normYPos, 
            MetadataQuantified imageMetadata)
        {
            TileLayer = tileLayer;
            Row = row;
            Column = column;
            NormalizedXPos = normXPos;
            NormalizedYPos = normYPos;
            ImageMetadata = imageMetadata;
        }

        public ITileLayer TileLayer { get; }

        public int Row { get; }

        public int Column { get; }

        /// <summary>
        /// Stored exactly as passed, with no range check here, so callers must supply values in
        /// whatever range they rely on.
        /// </summary>
        public double NormalizedXPos { get; }

        public double NormalizedYPos { get; }

        public MetadataQuantified ImageMetadata { get; }
    }
}
