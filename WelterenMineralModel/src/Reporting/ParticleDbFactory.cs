/*
 * Builds a Particle from raw byte fragments. Each fragment becomes a ParticleFragment holding its
 * bounds in measurement coordinates, obtained through the tile provider, plus its pixels, BSE
 * pixels and perimeter. Conversions may run in parallel, and the collected fragments are wrapped
 * with the tile set id and bounds.
 */
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WelterenMineralModel.Reporting
{
    public class ParticleDbFactory : IParticleDbFactory
    {
        public Particle Create(Guid tileSetId, ITileProvider tileProvider, Rectangle bounds, IReadOnlyCollection<IParticleFragment<byte>> fragments)
        {
            var particleFragments = CreateParticleFragments(fragments, tileProvider);

            return new Particle(tileSetId, new Rectangle(bounds.Left, bounds.Top, bounds.Width, bounds.Height), particleFragments);
        }

        private static List<ParticleFragment> CreateParticleFragments(IReadOnlyCollection<IParticleFragment<byte>> fragments, ITileProvider tileProvider)
        {
            // A ConcurrentBag takes adds from several threads at once. It keeps no insertion
            // order, so the returned fragment order need not match the input order.
            var particleFragmentStore = new ConcurrentBag<ParticleFragment>();

            fragments.RunForEachInParallelInReleaseModeButSequentiallyInDebugMode(rawFragment =>
            {
                // Each raw fragment must also implement IContiguousPixelData<byte>, or this cast
                // throws InvalidCastException.
                var fragment = new ParticleFragment(rawFragment.BoundsInMeasurementCoordinates(tileProvider),
                    ((IContiguousPixelData<byte>)rawFragment).Pixels, rawFragment.BsePixels, rawFragment.Perimeter);
                particleFragmentStore.Add(fragment);
            });

            return particleFragmentStore.ToList();
        }
    }
}
