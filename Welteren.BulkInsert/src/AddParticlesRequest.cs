/*
 * Request passed to AddParticles: a batch of particles plus their classification identifier.
 */
using System;

namespace Welteren.BulkInsert
{
    public class AddParticlesRequest
    {
        public Guid ClassificationId
        {
            get;
            set;
        }

        public Particle[] Particles
        {
            get;
            set;
        }
    }
}
