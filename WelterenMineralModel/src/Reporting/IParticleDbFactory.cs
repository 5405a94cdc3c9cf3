using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// An interface to allow the substitution of tile-dependent <see cref="Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle"/> instances.
    /// </summary>
    public interface IParticleDbFactory
    {
        /// <summary>
        /// Creates a <see cref="Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle"/> with the specific tile dependent particle characteristics included.
        /// </summary>
        /// <param name="tileSetId">A guid associatingan ultimately saved <see cref="Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle"/> with its parent <see cref="Rendario.Applications.WelterenMineral.BasicTypes.Models.TileSet"/>.</param>
        /// <param name="tileProvider">(An abstraction of a tile's upper left coordinates for positioning purposes).</param>
        /// <param name="bounds">The Bounds rectangular area</param>
        /// <param name="fragments">ParticleFragments that occupy a underlying ITile.</param>
        /// <returns>A <see cref="Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle"/> of specific size including return of the parent TileSetId</returns>
        Rendario.Applications.WelterenMineral.BasicTypes.Models.Particle Create(Guid tileSetId, ITileProvider tileProvider, Rectangle bounds, IReadOnlyCollection<IParticleFragment<byte>> fragments);
    }
}
