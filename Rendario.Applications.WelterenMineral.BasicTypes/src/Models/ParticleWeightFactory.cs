/*
 * Sums grain pixel areas and weights per particle, then hands back one ParticleCompositionProperty
 * for each particle. AddGrain wraps a grain's values in a running total and merges it into a
 * ConcurrentDictionary keyed by particle id. SummaryParticleWeights then walks the dictionary,
 * skips the background particle, and converts each total. The summary covers only grains added
 * before it is enumerated, so callers add every grain first and read afterwards.
 */
using Rendario.Applications.WelterenMineral.Utils.Collections;
using Rendario.Applications.WelterenMineral.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class ParticleWeightFactory
    {
        /// <summary>
        /// Mutable running total for one particle. Add goes through InterlockedExtensions.Add on
        /// each field, so concurrent merges into one entry do not overwrite each other, though area
        /// and weight are updated as two separate steps.
        /// </summary>
        private class CurrentParticleCompositionProperty : IParticleCompositionProperty
        {
            /// <summary>
            /// Supplies only an Id, which is all the ParticleCompositionProperty constructor reads.
            /// Every other member throws NotImplementedException.
            /// </summary>
            private class FakeParticle : IParticle
            {
                public FakeParticle(Guid id)
                {
                    Id = id;
                }

                public Guid Id { get; }

                public Guid TilesetId { get { throw new NotImplementedException(); } }

                public int RegionBounds_MinX { get { throw new NotImplementedException(); } }

                public int RegionBounds_MinY { get { throw new NotImplementedException(); } }

                public int RegionBounds_MaxX { get { throw new NotImplementedException(); } }

                public int RegionBounds_MaxY { get { throw new NotImplementedException(); } }
            }

            private double _pixelArea;
            private double _weight;


            public CurrentParticleCompositionProperty(Guid particleId, double pixelAreaMicronsSquare, double weight)
            {
                Id = particleId;
                _pixelArea = pixelAreaMicronsSquare;
                _weight = weight;
            }

            public void Add(CurrentParticleCompositionProperty other)
            {
                InterlockedExtensions.Add(ref _pixelArea, other.PixelArea);
                InterlockedExtensions.Add(ref _weight, other.Weight);
            }

            public override string ToString()
            {
                return $"{_pixelArea},{_weight}";
            }

            public Guid Id { get; private set; }
            public double PixelArea { get { return _pixelArea; } }
            public double Weight { get { return _weight; } }
            /// <summary>
            /// Weight per area, e.g. weight 3 over area 1.5 gives 2; a summed area of zero yields
            /// infinity or NaN rather than an exception.
            /// </summary>
            public double Density { get { return Weight / PixelArea; } }
            public ParticleCompositionProperty ToParticleCompositionProperty()
            {
                return new ParticleCompositionProperty(new FakeParticle(Id), PixelArea, Density, Weight);
            }
        }

        private readonly ConcurrentDictionary<Guid, CurrentParticleCompositionProperty> _particleCompositionData = new ConcurrentDictionary<Guid, CurrentParticleCompositionProperty>();

        public ParticleWeightFactory()
        {
        }

        public void AddGrainsWithProperties(IEnumerable<IGrain> grainsWithProperties)
        {
            // A null sequence is ignored rather than throwing.
            if (grainsWithProperties == null)
                return;
            foreach (var grain in grainsWithProperties)
                AddGrain(grain);
        }

        public void AddGrain(IGrain grain)
        {
            var gid = grain.ParticleId;
            // grain and its Properties must both be non-null here.
            var properties = grain.Properties;
            var areaMicronsSquare = properties.PixelArea;
            var weight = properties.Weight;
            // A new total is built for every grain. AddOrUpdate either stores it as the particle's
            // first entry or adds it into the existing entry and keeps that object. For example,
            // grains (area 2, weight 5) and (area 3, weight 1) give area 5, weight 6 and density
            // 1.2.
            var currentParticleStatistics = new CurrentParticleCompositionProperty(gid, areaMicronsSquare, weight);
            _particleCompositionData.AddOrUpdate(gid, currentParticleStatistics, (pid, existingValue) =>
            {
                existingValue.Add(currentParticleStatistics);
                return existingValue;
            });
        }

        public IEnumerable<ParticleCompositionProperty> SummaryParticleWeights
        {
            get
            {
                foreach (var pair in _particleCompositionData)
                {
                    // Background grains are still totalled by AddGrain but are left out here. Each
                    // enumeration builds new ParticleCompositionProperty objects.
                    if (pair.Key != Particle.BackgroundParticleId)
                        yield return pair.Value.ToParticleCompositionProperty();
                }
            }
        }
    }
}
