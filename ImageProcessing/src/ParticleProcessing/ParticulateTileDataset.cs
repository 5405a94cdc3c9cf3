using System;
using System.Collections.Generic;
using ClassifiedResult.Id;
using ClassifiedResult.Interface.DataSource;
using ClassifiedResult.Interface.Particles;
using ClassifiedResult.Types;
using Emgu.CV;
using Emgu.CV.Structure;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.Utils;
using Rectangle = System.Drawing.Rectangle;
using System.Linq;
using System.Threading;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using ImageProcessing.ParticleCollection;

namespace ImageProcessing.ParticleProcessing
{
    /// <summary>
    /// This class is responsible for producing the dataset of particles for a particular image set.
    /// </summary>
    public class ParticulateTileDataset : IParticulateTileData
    {
        /// <summary>
        /// Set once by the constructor and never reassigned; every method uses these factories
        /// rather than creating its own.
        /// </summary>
        private IParticleFragmentFactory<byte> _particleFragmentFactory;
        private IParticleFactory<byte>         _particleMaskFactory;
        private IParticleSplitterFactory       _particleSplitterFactory;

        /// <summary>
        /// Instantiate a new particle combiner.
        /// </summary>
        /// <param name="particleFragmentFactory"></param>
        /// <param name="particleMaskFactory"></param>
        /// <param name="particleSplitterFactory"></param>
        public ParticulateTileDataset(IParticleFragmentFactory<byte> particleFragmentFactory, 
                                          IParticleFactory<byte>         particleMaskFactory,
                                          IParticleSplitterFactory       particleSplitterFactory)
        {
            _particleFragmentFactory = particleFragmentFactory;
            _particleMaskFactory     = particleMaskFactory;
            _particleSplitterFactory = particleSplitterFactory;
        }

        /// <summary>
        /// Finds the fragments of particles in a given tile.  Each particle fragment is defined by one or more
        /// contiguous pixel segments.
        /// </summary>
        /// <param name="tile"></param>
        /// <param name="backgroundThreshold"></param>
        /// <param name="minimumParticleSizePixelHint">Initial capacity value for lists of pixels in creating new particles.</param>
        public IParticlesSeparationResult FindParticleFragments(ITile tile, short backgroundThreshold, int minimumParticleSizePixelHint
            , bool produceTestingResults = false)
        {
            // Create an Emgu CV version of the image
            using (var webGLImageData = new Image<Gray, byte>(tile.Pixels))
            {
                if (webGLImageData.Size != new System.Drawing.Size(tile.Width, tile.Height))
                {
                    // Expand the region of interest to the entire size of the image given to us.
                    webGLImageData.ROI = new Rectangle(0,0, tile.Width, tile.Height);
                }
                // The splitter is disposed as soon as this call returns, so the result it gives
                // back must not depend on the splitter staying alive.
                using (var particleSplitter = _particleSplitterFactory
                                              .Create(ParticleSplitterAlgorithm.Old))
                {
                    // This basic path always passes 0 as the second threshold and an empty
                    // cancellation token, so it can't be cancelled.
                    return particleSplitter.FindParticleFragments(tile, webGLImageData, minimumParticleSizePixelHint,
                                                                  backgroundThreshold, 0,
                                                                  default(CancellationToken), produceTestingResults);
                }
            }
        }

        /// <summary>
        /// Advanced version using a distance transform based split instead of mere thresholding
        /// </summary>
        /// <param name="tile"></param>
        /// <param name="backgroundThreshold"></param>
        /// <param name="minimumParticleSizePixelHint">Initial capacity value for lists of pixels in creating new particles.</param>
        /// <param name="cancellationToken"></param>
        public IParticlesSeparationResult FindParticleFragmentsAdvanced(ITile tile, short backgroundThreshold,
                                                                        int minimumParticleSizePixelHint,
                                                                        CancellationToken cancellationToken,
                                                                        bool produceTestingResults = false)
        {
            // Create an Emgu CV version of the image
            using (var webGLImageData = new Image<Gray, byte>(tile.Pixels))
            {
                // When the wrapped pixel array is larger than the tile, the region of interest is
                // set to the tile's size so the splitter only sees the tile's own area.
                if (webGLImageData.Size != new System.Drawing.Size(tile.Width, tile.Height))
                {
                    // Expand the region of interest to the entire size of the image given to us.
                    webGLImageData.ROI = new Rectangle(0,0, tile.Width, tile.Height);
                }
                using (var particleSplitter = _particleSplitterFactory
                                              .Create(ParticleSplitterAlgorithm.New))
                {
                    return particleSplitter.FindParticleFragments(tile
                                                                , webGLImageData
                                                                , minimumParticleSizePixelHint
                                                                , backgroundThreshold
                                                                , 0
                                                                , cancellationToken
                                                                , produceTestingResults);
                }
            }
        }
        
        /// <summary>
        /// Separate based on MLA heuristic 
        /// </summary>
        /// <param name="tile"></param>
        /// <param name="lowerBackgroundThreshold"></param>
        /// <param name="upperBackgroundThreshold"></param>
        /// <param name="minimumParticleSizePixelHint"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public IParticlesSeparationResult FindParticleFragmentsMLA(ITile tile, short upperBackgroundThreshold,
                                                                 short lowerBackgroundThreshold, int minimumParticleSizePixelHint,
                                                                 CancellationToken cancellationToken,
                                                                 bool produceTestingResults = false)
        {
            // Create an Emgu CV version of the image
            using (var webGLImageData = new Image<Gray, byte>(tile.Pixels))
            {
                // Same size check as the distance-transform path, so the splitter works only on
                // the tile's own width and height.
                if (webGLImageData.Size != new System.Drawing.Size(tile.Width, tile.Height))
                {
                    // Expand the region of interest to the entire size of the image given to us.
                    webGLImageData.ROI = new Rectangle(0,0, tile.Width, tile.Height);
                }
                using (var particleSplitter = _particleSplitterFactory
                                              .Create(ParticleSplitterAlgorithm.MLA))
                {
                    // The upper threshold is passed where the other paths pass their single
                    // background threshold, and the lower threshold takes the slot that is 0
                    // elsewhere.
                    return particleSplitter.FindParticleFragments(tile
                                                                , webGLImageData
                                                                , minimumParticleSizePixelHint
                                                                , upperBackgroundThreshold
                                                                , lowerBackgroundThreshold
                                                                , cancellationToken
                                                                , produceTestingResults);
                }
            }
        }

        /// <summary>
        /// Processes tiles one at a time. A fragment that touches no neighbouring tile becomes a
        /// finished particle straight away. Border fragments are joined to particles carried over
        /// from earlier tiles, and only the leftovers start new particles. Particle ids count up
        /// from 0 in the order particles are created.
        /// </summary>
        public IParticleCollection FindParticles(IDataSet dataset, short backgroundThreshold,
                                                 int minimumParticleSizePixelHint)
        {
            var particleCollection       = new ParticleCollection.ParticleCollection();
            var partiallyCompletedParticles = new LinkedList<IParticle<byte>>();

            uint     numParticlesFound = 0;
            // Tiles are processed in the order the provider gives them, and joining only looks
            // back at particles built from earlier tiles.
            foreach (var tile in dataset.TileProvider.Tiles)
            {
                var newParticleFragments = new LinkedList<IParticleFragment<byte>>();
                // The tile is disposed when this block ends, but it is still used afterwards for
                // its id and for CreateNewParticles. Those later calls must not need its pixel
                // data.
                using (tile)
                {
                    // Get the particle fragments for this tile
                    var particleFragments = FindParticleFragments(tile, backgroundThreshold, minimumParticleSizePixelHint).ParticleFragments;

                    foreach (var particleFragment in particleFragments)
                    {
                        // The only new particles that need to be processed are those that are on the border of tiles
                        // Check that the particle fragment is on an edge of a tile
                        if (particleFragment.ContainsPixelsOnAdjacentTile(dataset.TileProvider))
                        {
                            // The fragment is held back because a fragment from a later tile may
                            // turn out to be part of the same particle.
                            newParticleFragments.AddLast(particleFragment);
                        }
                        else
                        {
                            // We can make a complete particle
                            var particle = _particleMaskFactory.CreateParticle(new ParticleId(numParticlesFound), particleFragment,
                                                                             dataset.Width, dataset.Height,
                                                                             dataset.TileProvider);

                            particleCollection.Add(particle);
                            // Only incremented after a particle is added, so ids have no gaps.
                            // CreateNewParticles keeps the same counter going by ref.
                            numParticlesFound++;
                        }
                    }
                }

                // Returns the ids of border fragments that joined no earlier particle. The ones
                // that did join are now part of those particles.
                var unprocessedParticleFragmentIds = JoinParticleFragments
                    (dataset,tile.TileId, partiallyCompletedParticles, newParticleFragments);

                // Create particles for all the tile fragments that were not joined to any of the partially complete particles
                var newCompleteParticles = CreateNewParticles(dataset, tile, newParticleFragments, 
                                                              unprocessedParticleFragmentIds, ref numParticlesFound);

                // New border particles stay in the partial list, because a later tile may still
                // join onto them.
                partiallyCompletedParticles.AddRange(newCompleteParticles);
            }

            // Once every tile is done, nothing else can join, so all remaining partial particles
            // are counted as complete.
            particleCollection.AddAll(partiallyCompletedParticles);

            return particleCollection;
        }

        /// <summary>
        /// Creates a particle for each border fragment whose id is still in the unprocessed set.
        /// The shared counter carries on so ids remain unique across the whole dataset.
        /// </summary>
        private List<IParticle<byte>> CreateNewParticles(IDataSet dataset, ITile tile,
                                                         LinkedList<IParticleFragment<byte>> newParticleFragments,
                                                         ISet<ParticleFragmentId> unprocessedParticleFragmenIds,
                                                         ref uint numParticlesFound)
        {

            var newCompleteParticles = new List<IParticle<byte>>(newParticleFragments.Count);
            // Keeps the order of newParticleFragments, so the ids follow the order in which the
            // splitter produced the fragments.
            foreach (var f in newParticleFragments.Where(f => unprocessedParticleFragmenIds.Contains(f.FragmentId)).ToList())
            {
                var particle = _particleMaskFactory.CreateParticle(new ParticleId(numParticlesFound), f,
                                                                   dataset.Width, dataset.Height,
                                                                   dataset.TileProvider);
                newCompleteParticles.Add(particle);
                numParticlesFound++;
            }

            return newCompleteParticles;
        }

        /// <summary>
        /// Filters <paramref name="particles"/> to find those particles with fragments on an edge which touches 
        /// tile <paramref name="tileId"/>.
        /// </summary>
        /// <param name="tileId"></param>
        /// <param name="particles"></param>
        /// <param name="tileProvider"></param>
        /// <returns></returns>
        public static IReadOnlyCollection<IParticle<byte>> 
            FindParticlesTouchingTile(TileId tileId, 
                                           IEnumerable<IParticle<byte>> particles,
                                           ITileProvider tileProvider)
        {
            // A particle matches when one of its fragments sits on a boundary in some direction
            // and the neighbour in that direction is tileId. With no particles, the result is
            // empty.
            return particles.Where(particle => particle.Data.Any(fragment => PixelEdgeFactory.Directions              // Take a look in all directions from the tile
                                                                            .Any(direction => fragment.TileBoundary(direction) && tileProvider.GetNeighbour(fragment.TileId,direction) == tileId)))
                                .ToList();
        }

        /// <summary>
        /// Moves each point one step in the direction of the edge, so a point on the edge of one
        /// tile lands on the matching pixel just over the border.
        /// </summary>
        private static IEnumerable<System.Drawing.Point> TransformFragmentPointsForDirection(IEnumerable<System.Drawing.Point> coordinates,
                                                                              PixelEdge direction)
        {
            // Offset each point by the delta of the direction
            return coordinates.Select(p => new System.Drawing.Point(p.X + direction.Delta().X,
                                          p.Y + direction.Delta().Y));

        }
        
        /// <summary>
        /// Find particles from the new fragment list that are continuations of any of the polygons from
        /// any direction of the current tile.  
        ///   
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="tileId"></param>
        /// <param name="partiallyCompleteParticles"></param>
        /// <param name="newParticleFragments"></param>
        /// <returns>List of particle fragment ids that were not joined to any old particles. 
        /// These fragments are the parents of new particles and must have particles created from them</returns>
        private ISet<ParticleFragmentId> JoinParticleFragments(IDataSet dataset,
                                                                TileId tileId,
                                                                LinkedList<IParticle<byte>> partiallyCompleteParticles,
                                                                LinkedList<IParticleFragment<byte>> newParticleFragments)
        {

            // Map from the particle fragment id to the particles that fragment was joined to.
            // It is quite possible that any given fragment will be joined to one or more particles.
            var fragmentsJoinedToParticlesMap = new Dictionary<ParticleFragmentId,List<ParticleId>>();

            // Starts as every new fragment id. Ids that get joined are taken out at the end, and
            // the rest are returned.
            var processedParticleFragmentIds = new HashSet<ParticleFragmentId>(newParticleFragments.Select(fragment => fragment.FragmentId));
 
            ITileProvider tileProvider = dataset.TileProvider;

            // Here, we are checking to find the particle that has atleast one of its fragment on an image boundary
            foreach (var partialParticle in FindParticlesTouchingTile(tileId, partiallyCompleteParticles, tileProvider))
            {
                

                // Unlike FindParticlesTouchingTile, this does not check TileBoundary. Any fragment
                // whose neighbour in some direction is this tile gets its edge tested.
                var fragmentsTouchingMyBorder =
                    // Get each direction
                    from particleFragment in partialParticle.Data
                    from direction in PixelEdgeFactory.Directions
                    where tileProvider.GetNeighbour(particleFragment.TileId, direction) == tileId
                    select new
                    {
                        ParticleFragment = particleFragment,
                        Direction = direction
                    };

                // Materialised with ToList because partialParticle.AddFragment below changes
                // partialParticle.Data while this loop runs.
                foreach (var tileFragment in fragmentsTouchingMyBorder.ToList())
                {
                   

                    // Get the points corresdponding to this particular particle, which is in the adjacent tile,
                    // in the current image. Note: in the current image.

                    var transformedTileCoordinates = TransformParticleFragmentsCoordinateToNewTile(tileFragment.ParticleFragment, tileFragment.Direction, tileId, tileProvider);
                    // From the new particle fragment, find all points that appear on the edge and then,
                    // transform them into the original tile's points. That is, find those points relative to the
                    // original tile, these points may be outside bounds of the original tile.
                    // Once we have a set of points relative to the original tile, see if it is actually contained
                    // in any of the other fragments. If it is contained, join that image fragment to the original particle

                    // Get all the new particleFragments that appear to join to the current particle through
                    // edge tile fragments.
                    foreach (var particleFragment in newParticleFragments.Where(f =>
                    {
                        // The shifted edge points are in this tile's coordinates, so each fragment
                        // converts them to its own particle coordinates before checking whether it
                        // contains them.
                        var transformedParticleCoordinates =
                            f.TransformTileCoordinatesToParticleCoordinates(transformedTileCoordinates).ToList();
                        return f.ContainsAny(transformedParticleCoordinates);
                    }).ToList())
                    {
                        // Join them. We will iterate through the list here again. But since that fragment may have
                        // already been processed, we must make sure that we compare the updated list of particles again.
                        //
                        // Also, we must join all old particles along the border with the new particle fragments
                        // because the fragment at the border may join to multiple particles in the past.
                        if (!fragmentsJoinedToParticlesMap.TryGetValue(particleFragment.FragmentId,
                                                                       out var particleIds))
                        {

                            // Add the fragment to this particle and remember which particle it was joined to.
                            partialParticle.AddFragment(particleFragment);
                            // The first time a fragment is joined, its id is mapped to the
                            // particle it joined. When it shows up again, this map tells which
                            // particles need merging.
                            fragmentsJoinedToParticlesMap.Add(particleFragment.FragmentId, new List<ParticleId>() { partialParticle.Id });
                        }
                        else
                        {
                            // The fragment already belongs to another particle. That particle is
                            // taken out of the partial list here so it can either be merged or put
                            // back.
                            var joinedParticle = FindAndRemoveExistingParticleWithFragment(partiallyCompleteParticles, particleIds);

                            // There is more than one partially completed particle associated with a fragment.
                            // We need to join each of those and then keep those fragments accounted for again.
                            if (particleIds.Contains(partialParticle.Id))
                            {
                                // The partial particle has already been merged.  
                                // We are done for this logical particle, add it back to the pool.
                                partiallyCompleteParticles.AddLast(joinedParticle);
                            }
                            else
                            {
                                // The new id is recorded before the merge, so if this fragment
                                // shows up again, both particles are treated as already merged.
                                particleIds.Add(partialParticle.Id);
                                if (joinedParticle != null)
                                {
                                    // The fragments of joinedParticle move into partialParticle.
                                    // joinedParticle has already been removed from the partial
                                    // list, so it disappears as a separate particle.
                                    JoinParticles(partialParticle, joinedParticle);
                                }
                            }
                        }

                    }                    
                }                
            }

            // Remove the fragments that were joined to existing particles; the rest need new particles.
            processedParticleFragmentIds.ExceptWith(fragmentsJoinedToParticlesMap.Keys);
            return processedParticleFragmentIds;


        }

        /// <summary>
        /// Converts a fragment's edge pixels from its own tile to the destination tile. They go
        /// from particle to tile coordinates, then to measurement coordinates, are shifted one step
        /// across the edge, and are finally converted into the destination tile's coordinates.
        /// </summary>
        private static IEnumerable<System.Drawing.Point> TransformParticleFragmentsCoordinateToNewTile<T>(IParticleFragment<T> particleFragment, PixelEdge direction, TileId destinationTileId,
                                                                  ITileProvider tileProvider) where T:struct
        {
            // From the new particle fragment, find all points that appear on the edge and then,
            // transform them into the original tile's points. That is, find those points relative to the
            // original tile, these points may be outside bounds of the original tile.
            var coordinates = particleFragment.GetEdgeCoordinates(direction);

            // Transform the tile fragment edge coordinates into particle coordinates
            var particleCoordinates =
                particleFragment.TransformParticleCoordinatesToTileCoordinates(coordinates);


            // The shift happens in measurement coordinates, which are shared by all tiles, so it
            // works the same whichever tile the points end up in.
            var transformedMeasurementCoordinates = TransformFragmentPointsForDirection(tileProvider.TransformTileCoordinatesToMeasurementCoordinates(
                    particleFragment.TileId, particleCoordinates), direction);

            // Transform each the point offsets into the new tile to determine if this new fragment of 
            // particle is a member of the transformed point set.
            var transformedTileCoordinates =
                 tileProvider.TransformMeasurementCoordinatesToTileCoordinates(destinationTileId,
                                                                               transformedMeasurementCoordinates);
                         

            return transformedTileCoordinates;
        }

        /// <summary>
        /// Add all the particle fragments from the particle to be erased to the existing particle, then remove the particle
        /// to be erased.
        /// </summary>
        /// <param name="existingParticle"></param>
        /// <param name="particleToBeJoinedAndErased"></param>
        private static void JoinParticles(IParticle<byte> existingParticle, IParticle<byte> particleToBeJoinedAndErased)
        {
            // Only copies the fragments. Taking the other particle out of the partial list is up
            // to the caller.
            existingParticle.AddFragments(particleToBeJoinedAndErased.Data);
        }

        /// <summary>
        /// Find a particle in the given collection, remove it from the list, and return it.
        /// </summary>
        /// <remarks>The invariant is that we never let there be a fragment that is not associated with any particles, therefore,
        /// when processing a new particle fragment, at least one match must be found in the partially completed particles</remarks>
        /// <param name="partiallyCompleteParticles"></param>
        /// <param name="joinedParticles">A collection of particle ids that have already been merged into the particle we are looking for.  This particle 
        /// will not be returned, this might result in the case where a fragment was merged into two particles which eventually merge into
        /// the same logical particle.</param>
        /// <returns></returns>
        private static IParticle<byte> FindAndRemoveExistingParticleWithFragment(LinkedList<IParticle<byte>> partiallyCompleteParticles,
                                                                                 ICollection<ParticleId> joinedParticles)
        {
            // An empty list throws here, whereas finding no match returns null.
            if (partiallyCompleteParticles.Count == 0)
            {
                throw new ArgumentException("Expected the list to have 1 or more items in it", nameof(partiallyCompleteParticles));
            }            

            // Takes the first node whose id is in joinedParticles. EnumerateNodes gives the nodes
            // themselves, so Remove below can unlink one without searching again.
            var foundNode = partiallyCompleteParticles.EnumerateNodes()
                .FirstOrDefault(node => joinedParticles.Contains(node.Value.Id));

            if (foundNode == null)
            {
                return null;
            }

            var foundParticle = foundNode.Value;
            partiallyCompleteParticles.Remove(foundNode);

            return foundParticle;
        }
    }
}
