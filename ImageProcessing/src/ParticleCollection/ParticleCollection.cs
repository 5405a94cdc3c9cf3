/*
 * Collects particles in the order they are added, singly or in batches, and exposes them through a
 * read-only view of the same list.
 */
using ClassifiedResult.Interface.Particles;
using System.Collections.Generic;

namespace ImageProcessing.ParticleCollection
{
    public class ParticleCollection : IParticleCollection
    {
        private readonly List<IParticle<byte>> _particles;

        public ParticleCollection()
        {
            _particles = new List<IParticle<byte>>(100);
        }

        public void Add(IParticle<byte> particle)
        {
            _particles.Add(particle);
        }

        public void AddAll(IEnumerable<IParticle<byte>> particles)
        {
            _particles.AddRange(particles);
        }

        /// <summary>
        /// The view is the list itself, not a copy, so later additions appear in it.
        /// </summary>
        public IReadOnlyList<IParticle<byte>> Particles => _particles;
    }
}
