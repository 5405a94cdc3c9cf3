/*
 * Turns a composition, a list of fractions, into a 2D point, and measures how far a point lies
 * from each corner of the target shape. FlattenComposition checks the list length against
 * RequiredCompositionSize and its sum against 1. It then moves small negative fractions to zero by
 * taking their deficit from the other entries, passes the list to the subclass projection and
 * clamps that result into the subclass area. SpeciesDistance pairs the subclass corners, in order,
 * with the species at the same index of the range definition. Subclasses set
 * RequiredCompositionSize and MaximumExtent in their constructors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.CompositionalFlattener
{
    internal abstract class AbstractCompositionFlattenerBase : ICompositionFlattener
    {
        /// <summary>
        /// Sums from 0.99 to 1.01 pass, while a composition summing to 0.98 throws
        /// ArgumentException.
        /// </summary>
        protected const double _allowedCompositionDeltaFromUnity = 0.01;

        public int MaximumExtent { get; protected set; }
        public int RequiredCompositionSize { get; protected set; }

        public PointF FlattenComposition(IList<double> rawPoints)
        {
            if (rawPoints == null)
            {
                throw new ArgumentNullException(nameof(rawPoints));
            }
            if (rawPoints.Count != RequiredCompositionSize)
            {
                throw new ArgumentOutOfRangeException(nameof(rawPoints), $"The number of points to be flattened must be {RequiredCompositionSize}");
            }

            var total = rawPoints.Sum();
            if (Math.Abs(1.0 - total) > _allowedCompositionDeltaFromUnity)
            {
                throw new ArgumentException($"The sum of the composition should be 1, but yours was {total}");
            }
            
            // Writes back into rawPoints, so after the call the caller's list holds the adjusted
            // values.
            ClampSmallNegativeConcentrationsToZero(rawPoints);
            var impl = FlattenCompositionImpl(rawPoints);
            return ClampPointInsideArea(impl);
        }

        private void ClampSmallNegativeConcentrationsToZero(IList<double> rawPoints)
        {
            var negativeTotal = 0.0;
            var negativeCount = 0;

            for (var i = 0; i < rawPoints.Count; i++)
            {
                if (rawPoints[i] < 0)
                {
                    negativeTotal += rawPoints[i];
                    ++negativeCount;
                }
            }

            if (negativeCount == 0)
            {
                return;
            }

            // The negative total is split evenly over the non-negative entries. For {-0.02, 0.5,
            // 0.52}, share is -0.01, giving {0, 0.49, 0.51}, which still sums to 1.
            var share = negativeTotal / (rawPoints.Count - negativeCount);
            for (var i = 0; i < rawPoints.Count; i++)
            {
                if (rawPoints[i] < 0)
                {
                    rawPoints[i] = 0;
                    continue;
                }
                // share is negative here, so every non-negative entry passes this test and gives
                // up the same amount.
                if (rawPoints[i] >= share)
                {
                    rawPoints[i] += share;
                }
            }
        }

        public List<Tuple<MineralId, double>> SpeciesDistance(
            IMineralDatabase mineralDatabase,
            ICompositionalRange compositionalRange,
            SolidSolutionCompositionalRangeDefinition definition,
            PointF speciesPosition)
        {
            // The order of GetVerticesImpl must match the order of definition.Vertices, because
            // both lists are read by the same index.
            var points = GetVerticesImpl();
            var distances = new List<Tuple<MineralId, double>>();

            for (var i = 0; i < points.Length; i++)
            {
                var vertex = points[i];
                var dist = speciesPosition.DistanceFrom(vertex);
                // definition.Vertices is called once per corner and must return at least as many
                // species as there are corners.
                var vertexSpecies = definition.Vertices(mineralDatabase)[i];

                distances.Add(new Tuple<MineralId, double>(vertexSpecies, dist));
            }
            return distances;
        }
        
        /// <summary>
        /// Receives the list already checked and adjusted; its point then goes through
        /// ClampPointInsideArea before FlattenComposition returns it.
        /// </summary>
        protected abstract PointF FlattenCompositionImpl(IList<double> rawPoints);
        protected abstract PointF[] GetVerticesImpl();

        public abstract PointF CalculateMidpoint();
        public abstract PointF ClampPointInsideArea(PointF p);
    }
}
