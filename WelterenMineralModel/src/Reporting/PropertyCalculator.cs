/*
 * Converts pixel measurements of particles and grains into micron-based size properties and works
 * out per-mineral liberation values for a particle. Both Calculate overloads build a
 * SizeMetricCalculatorInternal, which joins the perimeters once and derives the centroid and shape
 * metrics from that merged outline. This class passes its own conversion methods in as delegates,
 * so every conversion uses the pixel size fixed at construction. CalculateGrainData runs the area
 * and perimeter liberation services over the same grain data and adds running totals taken in
 * ascending order of value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using ImageProcessing.Extensions;
using ImageProcessing.ParticleProcessing;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Disposable;
using Rendario.Applications.WelterenMineral.Utils.Geometry;
using Welteren.Math;

namespace WelterenMineralModel.Reporting
{
    public class PropertyCalculator : IPropertyCalculator
    {
        private readonly MicronsPerPixel _micronsPerPixel;
        private readonly ILiberationCalculationService _liberationAreaCalculationService;
        private readonly ILiberationCalculationService _liberationPerimeterCalculationService;
        private readonly IESDCalculationService _esdCalculationService;
        private readonly IMineralDatabase _mineralDatabase;
        private readonly IPerimeterMerge _perimeterMerge;
        private readonly IPixelPereimeterStageCoordinateCalculator _centroidFromPerimeterService;
      
        public PropertyCalculator(IMineralDatabase mineralDatabase, 
            ILiberationCalculationService liberationAreaCalculationService, 
            ILiberationCalculationService liberationPerimeterCalculationService, 
            IESDCalculationService esdCalculationService,
            IPerimeterMerge perimeterMerge,
            IPixelPereimeterStageCoordinateCalculator centroidFromPerimeterService,
            double pixelSizeMicrons)
        {
            _mineralDatabase = mineralDatabase;
            // The pixel size is wrapped once here, and every area and length conversion in this
            // class scales by it.
            _micronsPerPixel = MicronsPerPixel.Create(pixelSizeMicrons);
            _liberationAreaCalculationService = liberationAreaCalculationService;
            _liberationPerimeterCalculationService = liberationPerimeterCalculationService;
            _perimeterMerge = perimeterMerge;
            _esdCalculationService = esdCalculationService;
            _centroidFromPerimeterService = centroidFromPerimeterService;
        }


        public AreaMicronsSquared CalculateAreaInMicronsSquared(double areaPixelCount)
        {
            // Area scales by the square of the pixel size: 100 pixels at 0.5 µm per pixel gives
            // 100 × 0.25 = 25 µm².
            return AreaMicronsSquared.Create( areaPixelCount * _micronsPerPixel.Value * _micronsPerPixel.Value);
        }

        public LengthMicrons CalculateLengthInMicrons(double pixelLength)
        {
            // Length scales once by the pixel size, unlike area, through a multiplication with
            // MicronsPerPixel that yields LengthMicrons.
            return pixelLength *_micronsPerPixel;
        }


        public List<Point[]> GetFullParticlePerimeterInMeasurementCoordinateSystem(Particle particle)
        {
            // Each fragment's perimeter stays a separate contour, in fragment order; joining them
            // into one outline happens in SizeMetricCalculatorInternal.
            return particle.ParticleFragments.Select(pf => pf.Perimeter).ToList(); 
        }

        /// <summary>
        /// The pixel count including internal porosity sets the pixel area, while the greens count
        /// sets the greens area and feeds the equivalent spherical diameter.
        /// </summary>
        public void Calculate(Particle particle, long particlePixelCountIncludingInternalPorosity, double particleGreensCount)
        {
            var perimeters = GetFullParticlePerimeterInMeasurementCoordinateSystem(particle);
            var metricCalculator = new SizeMetricCalculatorInternal(_perimeterMerge, _esdCalculationService, _centroidFromPerimeterService,
                _micronsPerPixel, perimeters, particlePixelCountIncludingInternalPorosity, particleGreensCount, 
                CalculateLengthInMicrons,  CalculateAreaInMicronsSquared);
            
            // Unlike the grain path, the inscribed diameter here doubles the boundary distance
            // with no half-pixel floor.
            var centroid = _centroidFromPerimeterService.GetStageCentroidFromPixelPerimeter(metricCalculator.MergedPerimeter);
            // Example: a boundary distance of 3 pixels becomes 6 pixels, which at 0.5 µm per pixel
            // is 3 µm; a distance of 0 gives a diameter of 0.
            var maximumInscribedCircleDiameterMicrons = CalculateLengthInMicrons(centroid.PixelDistanceFromBoundary * 2);
            particle.SetProperties(
                metricCalculator.PixelAreaMicronsSquared, 
                metricCalculator.GreensAreaMicronsSquared, 
                metricCalculator.MergedPerimeter, 
                metricCalculator.PerimeterLengthMicrons, 
                metricCalculator.ConvexHull, 
                metricCalculator.EquivalentSphericalDiameter, 
                centroid.CentroidStageCoordinates,
                maximumInscribedCircleDiameterMicrons);
        }


        /// <summary>
        /// Holds one compositional range's liberation area and perimeter together with the running
        /// totals filled in by CalculateGrainData.
        /// </summary>
        private class LiberationValue
        {
            public SolidSolutionCompositionalRangeId Range;
            public double Area;
            public double AreaCumulative;
            public double Perimeter;
            public double PerimeterCumulative;
        }

        public void CalculateGrainData(Particle particle, List<Grain> grains)
        {
            // Builds one LiberationData per grain from its range, pixel area and associations;
            // each association is keyed by the associated grain's range id and carries the shared
            // length.
            var liberationData = grains.Select(g => new LiberationData(g, g.CompositionalRange, g.PropertyData.PixelArea,
                g.Associations.Select(a => new AssociationData(a.AssociatedGrain.CompositionalRange.GetTypeSafeId, a.AssociationLength)).ToList()
            )).ToList();

            // Both services receive the same list, so their results are keyed by the same kind of
            // range id.
            var liberationAreaResults = _liberationAreaCalculationService.Calculate(_mineralDatabase, liberationData);
            var liberationPerimeterResults = _liberationPerimeterCalculationService.Calculate(_mineralDatabase, liberationData);

            // Entries are keyed by the area results, and each key's perimeter is looked up by that
            // key, so every range in the area results must also be present in the perimeter
            // results.
            var liberationValueResults = liberationAreaResults.ToDictionary(la => la.Key, la => new LiberationValue
            {
                Range = la.Key,
                Area = la.Value,
                Perimeter = liberationPerimeterResults[la.Key]
            });

            // Ranges are summed in ascending order of area, so each range's cumulative value is
            // its own area plus all smaller ones; for areas A=0.2, B=0.5 and C=0.3 the order is A,
            // C, B with cumulative values 0.2, 0.5 and 1.0.
            var areaOrderedResults = liberationAreaResults.OrderBy(a => a.Value).ToList();
            for (var i = 0; i < areaOrderedResults.Count; i++)
            {
                var key = areaOrderedResults[i].Key;
                // Reads the cumulative value already stored for the previous range in sorted
                // order, which is why the loop must run in that order.
                var prevValue = i > 0 ? liberationValueResults[areaOrderedResults[i-1].Key].AreaCumulative : 0;
                liberationValueResults[key].AreaCumulative = prevValue + areaOrderedResults[i].Value;
            }

            // Perimeter totals are sorted on their own, so a range's position here can differ from
            // its position in the area order.
            var perimOrderedResults = liberationPerimeterResults.OrderBy(a => a.Value).ToList();
            for (var i = 0; i < perimOrderedResults.Count; i++)
            {
                var key = perimOrderedResults[i].Key;
                var prevValue = i > 0 ? liberationValueResults[perimOrderedResults[i - 1].Key].PerimeterCumulative : 0;
                liberationValueResults[key].PerimeterCumulative = prevValue + perimOrderedResults[i].Value;
            }
            
            // Yields one ParticleMineralProperty per range, which replaces the particle's mineral
            // properties in a single call.
            var liberationDataList = liberationValueResults.Select(mp => new ParticleMineralProperty(particle,
                mp.Key.CompositionalRange, mp.Value.Area, mp.Value.AreaCumulative,
                mp.Value.Perimeter, mp.Value.PerimeterCumulative
            )).ToList();
            particle.SetMineralProperty(liberationDataList);
        }

        /// <summary>
        /// The merged outline built from the given perimeters is handed back through
        /// denseGrainPerimeter, so the caller does not need to join them again.
        /// </summary>
        public void Calculate(Grain grain, long pixelCount, double greensCount, List<Point[]> perimeters, bool isLongAcquisition, WeightGrams weight,
            out Point[] denseGrainPerimeter)
        {
            var metricCalculator = new SizeMetricCalculatorInternal(_perimeterMerge, _esdCalculationService, _centroidFromPerimeterService,
                _micronsPerPixel, perimeters, pixelCount, greensCount,
                CalculateLengthInMicrons, CalculateAreaInMicronsSquared);

            // The three centroid-based arguments all read one shared centroid computation, and the
            // equivalent circle diameter, ellipse minor axis and long axis all read one shared
            // size-metrics computation.
            grain.SetProperties( 
                metricCalculator.PixelAreaMicronsSquared, 
                metricCalculator.GreensAreaMicronsSquared, 
                metricCalculator.MergedPerimeter, 
                metricCalculator.PerimeterLengthMicrons, 
                metricCalculator.EquivalentSphericalDiameter, 
                isLongAcquisition, 
                weight, 
                metricCalculator.GrainCentroid,
                metricCalculator.MaximumInscribedCircleDiameter,
                metricCalculator.MaxInscribedCircleStageCoordinates,
                metricCalculator.EquivalentCircleDiameter,
                metricCalculator.EquivalentEllipseMinorAxis,
                metricCalculator.LongAxis);
            denseGrainPerimeter = metricCalculator.MergedPerimeter;
        }


        /// <summary>
        /// Joins a set of perimeters once and exposes micron-based size metrics of the merged
        /// outline. The expensive centroid and shape calculations sit behind NonThreadSafeLazy
        /// wrappers, and the area and length properties run the conversion delegates on each read.
        /// </summary>
        public class SizeMetricCalculatorInternal
        {
            private readonly Func<double, LengthMicrons> _calculateLengthInMicrons;
            private readonly Func<double, AreaMicronsSquared> _calculateAreaInMicronsSquared;
            private readonly IPixelPereimeterStageCoordinateCalculator _centroidFromPerimeterService;
            private readonly NonThreadSafeLazy<StageCentroidCoordinates> _grainCentroid;
            private readonly NonThreadSafeLazy<SizeMetricsBase> _grainSizeMetrics;
            private readonly MicronsPerPixel _micronsPerPixel;
            private readonly long _pixelCount;
            private readonly double _greensCount;
            public Point[] MergedPerimeter { get; }
            private readonly IESDCalculationService _esdCalculationService;
            /// <summary>
            /// Recomputed through the delegate on every read; nothing is cached.
            /// </summary>
            public AreaMicronsSquared PixelAreaMicronsSquared => _calculateAreaInMicronsSquared(_pixelCount);
            public LengthMicrons EquivalentCircleDiameter => _grainSizeMetrics.Value.EquivalentCircleDiameter;
            public LengthMicrons EquivalentEllipseMinorAxis => _grainSizeMetrics.Value.EquivalentEllipseMinorAxis;
            public LengthMicrons LongAxis => _grainSizeMetrics.Value.LongAxis;
            /// <summary>
            /// Casting to int truncates toward zero, so a hull vertex at (3.7, -1.2) becomes (3,
            /// -1).
            /// </summary>
            public Point[] ConvexHull => _grainSizeMetrics.Value.ConvexHull.Select(o => new Point((int)o.X, (int)o.Y)).ToArray();

            public AreaMicronsSquared GreensAreaMicronsSquared => _calculateAreaInMicronsSquared(_greensCount);
            /// <summary>
            /// The contour length is measured in pixels along the merged outline and then converted
            /// to microns.
            /// </summary>
            public LengthMicrons PerimeterLengthMicrons => _calculateLengthInMicrons(MergedPerimeter.ContourLength());

            /// <summary>
            /// Combines the greens count with the perimeter in microns, so each read also
            /// recomputes the perimeter length.
            /// </summary>
            public double EquivalentSphericalDiameter => _esdCalculationService.Calculate(_greensCount, PerimeterLengthMicrons.Value);
            public PointDouble GrainCentroid => _grainCentroid.Value.CentroidStageCoordinates;
            public LengthMicrons MaximumInscribedCircleDiameter
            {
                get
                {
                    var distance = _grainCentroid.Value.PixelDistanceFromBoundary;
                    if (distance == 0) distance = 0.5;//for particles that are 1 pixel wide, set Inscribed Radius to 0.5 rather than 0
                    // Example: a boundary distance of 0 is raised to 0.5 and gives 1 pixel, which
                    // is 0.5 µm at 0.5 µm per pixel; a distance of 2.5 gives 5 pixels.
                    var maxDiameter = distance * 2;
                    return _calculateLengthInMicrons(maxDiameter);
                }
            }
            /// <summary>
            /// This is the same point as GrainCentroid, the centre that the inscribed-circle
            /// diameter is measured from.
            /// </summary>
            public PointDouble MaxInscribedCircleStageCoordinates => _grainCentroid.Value.CentroidStageCoordinates;
            public SizeMetricCalculatorInternal(IPerimeterMerge perimeterMerge,
                IESDCalculationService esdCalculationService,
                IPixelPereimeterStageCoordinateCalculator centroidFromPerimeterService,
                MicronsPerPixel micronsPerPixel, ICollection<Point[]> perimeters, long pixelCount, double greensCount,
                Func<double,LengthMicrons> calculateLengthInMicrons,
                Func<double, AreaMicronsSquared> calculateAreaInMicronsSquared)
            {
                _calculateLengthInMicrons = calculateLengthInMicrons;
                _calculateAreaInMicronsSquared = calculateAreaInMicronsSquared;
                _centroidFromPerimeterService = centroidFromPerimeterService;
                _pixelCount = pixelCount;
                _greensCount = greensCount;
                _esdCalculationService = esdCalculationService;
                _micronsPerPixel = micronsPerPixel;

                // The perimeters are joined eagerly in the constructor; the outline, the centroid
                // and the shape metrics all work from this single result.
                MergedPerimeter = perimeterMerge.JoinPerimeters(perimeters);
                _grainCentroid = new NonThreadSafeLazy<StageCentroidCoordinates>(
                                        () => _centroidFromPerimeterService.GetStageCentroidFromPixelPerimeter(MergedPerimeter));
                _grainSizeMetrics = new NonThreadSafeLazy<SizeMetricsBase>(
                    () => ImageProcessing.SizeMetricsCalculator.CalculateSizeMetrics(_micronsPerPixel, MergedPerimeter, PixelAreaMicronsSquared));

            }
        }
    }
}
