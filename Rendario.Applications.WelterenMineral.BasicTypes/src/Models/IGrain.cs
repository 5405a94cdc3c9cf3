/*
 * Identifies a grain, links it to its parent particle by id, and exposes its pixel area and
 * weight.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public interface IGrain
    {
        Guid Id { get; }
        Guid ParticleId { get; }
        IGrainProperties Properties { get; }
    }

    public interface IGrainProperties
    {
        double PixelArea { get; }
        double Weight { get; }
    }
}
