/*
 * Holds the settings a particle separation step is built from: a separation threshold in microns,
 * and three factories. One factory produces bool-typed particles, one produces short-typed
 * particles, and one produces short-typed particle fragments. All four values are set once in the
 * constructor and kept in readonly fields.
 */
namespace ImageProcessing.ParticleProcessing
{
    using ClassifiedResult.Id;
    using ClassifiedResult.Interface.Particles;
    using ClassifiedResult.Types;
    using Emgu.CV;
    using Emgu.CV.CvEnum;
    using Emgu.CV.Structure;
    using Emgu.CV.Util;

    public class ParticleSeparation
    {
        /// <summary>
        /// Stored exactly as passed; the constructor does no range check on it.
        /// </summary>
        private readonly double _separationThresholdMicrons;
        private readonly IParticleFactory<bool> _particleMaskFactory;
        private readonly IParticleFactory<short> _particleFactory;
        private readonly IParticleFragmentFactory<short> _particleFragmentFactory;

        public ParticleSeparation(
            double separationThresholdMicrons,
            IParticleFactory<bool> particleMaskFactory,
            IParticleFactory<short> particleFactory,
            IParticleFragmentFactory<short> particleFragmentFactory)
        {
            _separationThresholdMicrons = separationThresholdMicrons;
            _particleMaskFactory = particleMaskFactory;
            _particleFactory = particleFactory;
            _particleFragmentFactory = particleFragmentFactory;
        }
    }
}
