using System;
using System.Threading;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using ClassifiedResult.Types.Particles;
using ImageProcessing.ParticleProcessing;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace ImageProcessing.SampleSegmentation
{
    /// <summary>
    /// Splits a whole data set into particles joined across tiles, with the chosen particle splitter.
    /// </summary>
    public class SampleSegmentor
    {
        public ParticleSplitterAlgorithm ParticleSplitAlgorithm { get; set; }

        public IParticleCollection FindParticles(IDataSet dataset, ParticleSplitterSettings settings,
                                                 CancellationToken cancellationToken, IProgressDisplay progressDisplay)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The minimum size in whole pixels, at least one.
            var minimumParticleSizePixelHint = (int)Math.Max(1, Math.Round(settings.MinimumParticleSizeInMicrons / settings.BsePixelSizeInMicrons));
            var fragmentFactory = new ParticleFragmentFactory<byte>();
            var tileDataset = new ParticulateTileDataset(fragmentFactory, new ParticleFactory<byte>(),
                new ChosenSplitterFactory(new ParticleSplitterFactory(fragmentFactory), ParticleSplitAlgorithm));
            var particles = tileDataset.FindParticles(dataset, settings.BackgroundThreshold, minimumParticleSizePixelHint);
            cancellationToken.ThrowIfCancellationRequested();
            progressDisplay?.UpdateProgress(100);
            return particles;
        }

        /// <summary>
        /// Gives the splitter of the chosen algorithm whichever one the tile data set asks for.
        /// </summary>
        private sealed class ChosenSplitterFactory : IParticleSplitterFactory
        {
            private readonly IParticleSplitterFactory _factory;
            private readonly ParticleSplitterAlgorithm _algorithm;

            public ChosenSplitterFactory(IParticleSplitterFactory factory, ParticleSplitterAlgorithm algorithm)
            {
                _factory = factory;
                _algorithm = algorithm;
            }

            public IParticlesSplitter Create(ParticleSplitterAlgorithm particleSplitterAlgorithm) => _factory.Create(_algorithm);
        }
    }
}
