/*
 * Declares where grain segmentation reads classified points from and writes finished grains to.
 * GrainSourceXrayLoad chooses how much X-ray data each read loads. Written grains go in through
 * WriteGrains, and Flush is a separate call made after writing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.QemScan;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public enum GrainSourceXrayLoad
    {
        AllXrays,
        OnlyLongCountXrays,
        /// <summary>
        /// Every point with its classification, without the multi-EDX data.
        /// </summary>
        Shallow
    }

    public interface IGrainSource
    {
        /// <summary>
        /// Returns the classified points of one particle that overlap the given bounds. lookupCache
        /// is a ConcurrentDictionary from Guid to compositional range id, so one cache can be
        /// shared across threads.
        /// </summary>
        IReadOnlyList<IClassifiedGrainPoint> GetClassifiedPointsOverlappingBounds(Guid particleId, Rectangle fragmentBounds,
            ConcurrentDictionary<Guid, SolidSolutionCompositionalRangeId> lookupCache, GrainSourceXrayLoad xrayType, bool checkExtendedAttributes,
            IStitchInformation stitchInformation, System.Threading.CancellationToken cancellationToken);

        void WriteGrains(IList<Grain> grains,IList<ParticleMineralProperty> mineralProperties, ParticleSizeMetrics newParticleSizeMetrics);
        void Flush();
    }
}
