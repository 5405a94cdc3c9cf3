using System.Drawing;

namespace ImageProcessing.GrainProcessing
{
    /// <summary>
    /// What a fitted grain region is, judged from the BSE signal under its mask.
    /// </summary>
    public class GrainMetadata
    {
        public enum GrainMetadataType
        {
            Grain,
            Pore
        }

        public GrainMetadata(GrainMetadataType metadataType)
        {
            MetadataType = metadataType;
        }

        public GrainMetadataType MetadataType { get; }
    }

    public class GrainMetadataService
    {
        /// <summary>
        /// A region whose mean BSE under its mask is at or below the background threshold is a pore.
        /// The mask is [row, column, 0] over regionBounds, the BSE [row, column, 0] over fragmentBounds
        /// (both global).
        /// </summary>
        public GrainMetadata GetGrainMetadata(byte[,,] mask, byte[,,] fragmentBse, Rectangle fragmentBounds, Rectangle regionBounds, double backgroundThreshold)
        {
            long bseSum = 0;
            long pixelCount = 0;
            for (var row = 0; row < mask.GetLength(0); row++)
            {
                for (var column = 0; column < mask.GetLength(1); column++)
                {
                    if (mask[row, column, 0] == 0)
                    {
                        continue;
                    }

                    bseSum += fragmentBse[regionBounds.Y - fragmentBounds.Y + row, regionBounds.X - fragmentBounds.X + column, 0];
                    pixelCount++;
                }
            }

            var meanBse = pixelCount == 0 ? 0 : bseSum / (double)pixelCount;
            return new GrainMetadata(meanBse <= backgroundThreshold ? GrainMetadata.GrainMetadataType.Pore : GrainMetadata.GrainMetadataType.Grain);
        }
    }
}
