/*
 * Marks porous areas of particles in a grayscale pyramid by queueing a value of 1 over each
 * fragment's porosity mask. Particles are first converted to per-fragment porosity. Fragments are
 * then grouped by the tile that holds their top-left corner, and each region is added to one
 * UpdateQueue. That queue is flushed once at the end, even when an exception stops the loop. With
 * ROI rectangles given, only the parts of a fragment inside them are written. Afterwards the
 * registered PyramidImageCache, if any, is cleared.
 */
using CommonServiceLocator;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WelterenMineralModel.Classification.Pyramids
{
    public class PorosityImageGenerator : IPorosityImageGenerator
    {
        public void GeneratePorosityImage(IEnumerable<Particle> particles, IProgressDisplay progressDisplay, IGrayScalePyramid pyramid)
        {
            GeneratePorosityImage(particles.GetPorosityFromParticles(), progressDisplay, pyramid);
        }

        /// <summary>
        /// The tile index is the fragment bounds' top-left corner divided by the tile size in
        /// integers: with 256x256 tiles, a corner at (700, 300) falls in tile (2, 1).
        /// </summary>
        private static Point GetTileForParticleFragment(ParticleFragmentPorosity fragmentPorosity, Size tileSize)
        {
            var bounds = fragmentPorosity.Fragment.GlobalBounds;
            var x = bounds.X / tileSize.Width;
            var y = bounds.Y / tileSize.Height;
            return new Point(x, y);
        }

        public void GeneratePorosityImage(IEnumerable<ParticleFragmentPorosity> porosity, IProgressDisplay progressDisplay, IGrayScalePyramid pyramid, ICollection<Rectangle> roiRegions = null)
        {
            var tileSize = pyramid.PyramidInfo.TileSize;

            var queue = new UpdateQueue<double>(pyramid);
            try
            {
                // Group all the particles into groups based upon the tile in which the fragment's top-left corner sits
                var groupedParticles = porosity.GroupBy(pf => GetTileForParticleFragment(pf, tileSize))
                                                        .ToDictionary(o => o.Key, o => o.Select(p => p));

                // Process each group of particles separately so as to write the images within each tile only once
                foreach (var fragmentsInTile in groupedParticles)
                {
                    foreach (var fragmentPorosity in fragmentsInTile.Value)
                    {
                        var particleRegion = fragmentPorosity.Fragment.GlobalBounds;
                        var mask = fragmentPorosity.Mask.RepresentedRegionMask;
                        // The region spans the fragment bounds and has a single segment, masked by
                        // the fragment's porosity mask.
                        var region = new ImageRegion(particleRegion, new[] {new RegionSegment(particleRegion, mask)});

                        if (roiRegions == null)
                        {
                            queue.Add(region, 1);
                        }
                        else
                        {
                            // ROIs are first filtered against the whole particle's bounds, then
                            // intersected with this fragment's region. A fragment touching two
                            // ROIs queues two overlaps, and overlaps with no pixels are skipped.
                            foreach (var reg in roiRegions.Where(reg => reg.IntersectsWith(fragmentPorosity.Fragment.Particle.RegionBounds)).ToArray())
                            {
                                var overlap = region.Intersect(reg);
                                if (overlap.HasPixels)
                                {
                                    queue.Add(overlap, 1);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Flushing in finally writes into the pyramid whatever was queued before a
                // failure.
                queue.Flush();
            }
            // The ?. lets this run when no cache is registered.
            ServiceLocator.Current.GetInstance<PyramidImageCache>()?.Clear();
        }
    }
}
