/*
 * Identifies a particle within a tileset and gives its bounds as four integer extremes. It also
 * declares a composition property with pixel area, density and weight.
 */
using System;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public interface IParticle
    {
        Guid Id { get; }
        Guid TilesetId { get; }
        
        int RegionBounds_MinX { get; }
        int RegionBounds_MinY { get; }
        int RegionBounds_MaxX { get; }
        int RegionBounds_MaxY { get; }
    }

    public interface IParticleCompositionProperty
    {
        Guid Id { get; }

        double PixelArea { get; }
        double Density { get; }
        double Weight { get; }
    }
}
