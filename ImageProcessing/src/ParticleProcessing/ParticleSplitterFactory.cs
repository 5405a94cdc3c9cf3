/*
 * Maps a ParticleSplitterAlgorithm value to a new splitter instance and hands each one the
 * fragment factory given at construction. Every splitter created by one factory instance therefore
 * builds its fragments through the same IParticleFragmentFactory<byte>. Each Create call returns a
 * fresh object, and nothing is cached.
 */
using System;
using ClassifiedResult.Interface.Particles;

namespace ImageProcessing.ParticleProcessing
{
    public class ParticleSplitterFactory : IParticleSplitterFactory
    {
        private ClassifiedResult.Interface.Particles.IParticleFragmentFactory<byte> particleFragmentFactory;

        public ParticleSplitterFactory(ClassifiedResult.Interface.Particles.IParticleFragmentFactory<byte> particleFragmentFactory)
        {
            this.particleFragmentFactory = particleFragmentFactory;
        }
        public IParticlesSplitter Create(ParticleSplitterAlgorithm particleSplitterAlgorithm)
        {
            switch (particleSplitterAlgorithm)
            {
                case ParticleSplitterAlgorithm.MLA:
                    return new ParticlesSplitterMLA(particleFragmentFactory);
                case ParticleSplitterAlgorithm.New:
                    return new ParticlesSplitterNew(particleFragmentFactory);
                case ParticleSplitterAlgorithm.Old:
                    return new ParticlesSplitterOld(particleFragmentFactory);
                default:
                    // Any enum value without a case here fails when Create is called, rather than
                    // yielding null.
                    throw new NotImplementedException($"Missing implementation for particle splitting alrogithm named: {particleSplitterAlgorithm}");
            }
        }
    }
}
