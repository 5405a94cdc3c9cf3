/*
 * Holds the inputs shared by the particle deagglomerators: the tile image, two background
 * thresholds and a minimum particle size, all fixed at construction. It also holds a timing and
 * image log, and a label image that a subclass fills in and GetResultImage hands back.
 */
using Emgu.CV;
using ImageProcessing.ParticleProcessing;
using System.Collections.Generic;

namespace ImageProcessing
{
    public abstract class DeaggBase : IDeagg
    {
        protected readonly int minimumParticleSizePixel;
        protected readonly short upperBackgroundThreshold;
        protected readonly short lowerBackgroundThreshold;
        protected readonly Image<Emgu.CV.Structure.Gray, byte> tileBseImage;
        /// <summary>
        /// Not set here and stays null until a subclass writes it, so GetResultImage returns null
        /// before the first run; EDeagg fills it in its final labeling step.
        /// </summary>
        protected Image<Emgu.CV.Structure.Gray, int> maskResultImage;

        public ParticleSplittingTestResults TestingResults { get; } = new ParticleSplittingTestResults();

        public DeaggBase(Image<Emgu.CV.Structure.Gray, byte> tileBseImage, short upperBackgroundThreshold,
            short lowerBackgroundThreshold, int minimumParticleSizePixels)
        {
            this.tileBseImage = tileBseImage;
            this.upperBackgroundThreshold = upperBackgroundThreshold;
            this.lowerBackgroundThreshold = lowerBackgroundThreshold;
            this.minimumParticleSizePixel = minimumParticleSizePixels;
        }
        public abstract IList<ProcessingParticle> Deagglomerate(ProcessingParticle inputImage, int eDeaggAmount, int tDeaggPercent, System.Threading.CancellationToken cancellationToken = default, bool produceTestingResults = false);

        public Image<Emgu.CV.Structure.Gray, int> GetResultImage()
        {
            return this.maskResultImage;
        }
    }
}
