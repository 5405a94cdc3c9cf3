using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace ImageProcessing.ParticleProcessing.EdgeParticles
{
    /// <summary>
    /// Finds the particles that touch the boundary of the acquired area (a full-field line scan cuts them off there).
    /// </summary>
    public class EdgeParticleCalculator
    {
        private readonly Rectangle _acquisitionBounds;

        public EdgeParticleCalculator(StitchInformation stitchInformation)
        {
            _acquisitionBounds = stitchInformation.StitchedImageBounds;
        }

        /// <summary>
        /// A particle is an edge particle when its bounds (right and bottom exclusive) reach any side of the acquired area.
        /// </summary>
        public bool IsEdgeParticle(Particle particle)
        {
            var bounds = particle.RegionBounds;

            return bounds.Left <= _acquisitionBounds.Left
                || bounds.Top <= _acquisitionBounds.Top
                || bounds.Right >= _acquisitionBounds.Right
                || bounds.Bottom >= _acquisitionBounds.Bottom;
        }
    }
}
