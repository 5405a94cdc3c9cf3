/*
 * Describes the classified regions that make up a grain. A DominantPoint holds one region's
 * dominant compositional range, bounds, perimeter, pixel and greens counts, mask and modal
 * mineralogy. The mineralogy is worked out when the region is built, by AsTypeSafeComposition,
 * from the region's per-pixel compositions. Each region gets a new sequential Guid, and equality
 * and hashing use only that Id, so regions can be dictionary keys in each other's Associations.
 * The IDominantPoint view turns those double lengths into LengthMicrons. Background makes a
 * placeholder region with an empty Id and no data.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
    using Rendario.Applications.WelterenMineral.BasicTypes.Models;
    using Rendario.Applications.WelterenMineral.Utils.Databases;
    using Rendario.Applications.WelterenMineral.Report.Query.Common;

    /// <summary>
    /// NewGrain is a struct, but its members are references, so copies of it share the same
    /// collections and arrays.
    /// </summary>
    public struct NewGrain
    {
        public Grain Grain { get; set; }
        public ICollection<IDominantPoint> Regions { get; set; }
        public Dictionary<IDominantPoint, LengthMicrons> Associations { get; set; }
        public Point[] DenseGrainPerimeter { get; set; }
    }

    public class DominantPoint : IEquatable<DominantPoint>, IDominantPoint
    {
        /// <summary>
        /// The map from neighbouring region to shared length is keyed by Id equality. The
        /// constructors start it empty; the IDominantPoint view converts each value to
        /// LengthMicrons when it is read.
        /// </summary>
        public IReadOnlyDictionary<DominantPoint, double> Associations;

        /// <summary>
        /// The mask array is stored by reference. Callers that need their own copy use MaskCopy.
        /// </summary>
        public DominantPoint(
            IMineralDatabase mineralDatabase,
            IClassifiedGrainPoint classifiedGrainPoint,
            Rectangle regionBounds,
            Point[] perimeter,
            long pixelCount,
            double greensCount, 
            IPropertyCalculator propertyCalculator, 
            byte[,,] mask)
        {
            // Every construction draws a new Id, so two regions built from identical data are
            // never equal.
            this.Id = DatabaseGuidFactory.NextSequentialGuid();
            
            this.DominantCompositionalRange = classifiedGrainPoint.DominantCompositionalRange;
            this.MaskData = mask;
            // The mineralogy is computed once, here, with the region's pixel count as the scale
            // for every entry.
            this.ModalMineralogy = classifiedGrainPoint.Composition.AsTypeSafeComposition(mineralDatabase, pixelCount, propertyCalculator);
            
            this.RegionBounds = regionBounds;
            this.PixelCount = pixelCount;
            this.GreensCount = greensCount;
            this.Perimeter = perimeter;
            this.Associations = new Dictionary<DominantPoint, double>();
            this.IsLongAcquisition = classifiedGrainPoint.IsLongAcquisition;
        }

        /// <summary>
        /// Properties not set by an object initializer keep their defaults: an empty Id and null
        /// arrays and dictionaries. Background relies on this constructor and sets every property
        /// itself.
        /// </summary>
        public DominantPoint()
        {
            
        }

        /// <summary>
        /// The background range is the first compositional range of the background mineral
        /// definition; First throws when that definition has none. All background points share an
        /// empty Id, so they are equal to each other and hash alike.
        /// </summary>
        public static DominantPoint Background(IMineralDatabase mineralDatabase)
        {
            var compositionalRange = mineralDatabase.BackgroundMineralDefinition.CompositionalRanges.First();

            return new DominantPoint
                       {
                           Id = Guid.Empty,
                           DominantCompositionalRange = compositionalRange.GetTypeSafeId,
                           ModalMineralogy = new Dictionary<SolidSolutions.SolidSolutionCompositionalRangeId, Models.Classification.VolumeWeight>(),
                           Associations = new Dictionary<DominantPoint, double>(),
                           MaskData = new byte[0, 0, 0],
                           PixelCount = 0,
                           GreensCount = 0,
                           Perimeter = new Point[0],
                           RegionBounds = Rectangle.Empty,
                           IsLongAcquisition = false
                       };
        }
        public Guid Id { get; private set; }

        public Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.SolidSolutionCompositionalRangeId DominantCompositionalRange { get; private set; }

        public Rectangle RegionBounds { get; private set; }

        public Point[] Perimeter { get; private set; }

        public long PixelCount { get; private set; }

        public double GreensCount { get; private set; }

        public byte[,,] MaskData { get; private set; }

        public bool IsLongAcquisition { get; private set; }

        public IReadOnlyDictionary<SolidSolutions.SolidSolutionCompositionalRangeId, Models.Classification.VolumeWeight> ModalMineralogy { get; private set; }

        /// <summary>
        /// A new dictionary is built on every read, so a copy already handed out does not see later
        /// changes to Associations.
        /// </summary>
        IReadOnlyDictionary<IDominantPoint, LengthMicrons> IDominantPoint.Associations =>
            Associations.ToDictionary(a => (IDominantPoint)a.Key, a => LengthMicrons.Create(a.Value));

        /// <summary>
        /// Bytes are values, so the cloned array shares nothing with the stored mask.
        /// </summary>
        public byte[,,] MaskCopy() => (byte[,,])MaskData.Clone();

        /// <summary>
        /// The same reference is equal. Objects of different runtime types are unequal even when
        /// their Ids match; otherwise the Id alone decides.
        /// </summary>
        public bool Equals(DominantPoint other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (this.GetType() != other.GetType())
            {
                return false;
            }

            return this.Id.Equals(other.Id);
        }

        /// <summary>
        /// The hash uses only the Id, matching Equals, so dictionaries keyed by region treat equal
        /// Ids as one key.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }
    }

    /// <summary>
    /// One composition entry of a pixel. AsTypeSafeComposition uses only CompositionalRangeId and
    /// Value.
    /// </summary>
    public class PixelEncodedComposition
    {
        public string SolidSolution;

        public Guid CompositionalRangeId;

        public string RangeName;

        public double Value;

        public PointF SpeciesPosition;

        internal class InternalSSName : SolidSolutionName.ISource
        {
            public InternalSSName(string decodedSSName, Guid solidSolutionId)
            {
                this.NameAsString = decodedSSName;
                this.Id = solidSolutionId;
            }

            public string NameAsString { get; private set; }

            public Guid Id { get; }
        }
    }

    public static class PixelEncodedCompositionExtensions
    {
        /// <summary>
        /// Worked example: Value 0.4 and pixelCount 1000 give a weighted count of 400. That count
        /// goes to the area calculator, and the area is multiplied by the range density. Entries
        /// whose raw Guids resolve to the same range id overwrite one another, and the last one
        /// wins.
        /// </summary>
        public static Dictionary<SolidSolutions.SolidSolutionCompositionalRangeId, Models.Classification.VolumeWeight> AsTypeSafeComposition(
            this IEnumerable<PixelEncodedComposition> composition,
            IMineralDatabase mineralDatabase,
            long pixelCount,
            IPropertyCalculator propertyCalculator)
        {
            var result = new Dictionary<SolidSolutions.SolidSolutionCompositionalRangeId, Models.Classification.VolumeWeight>();

            foreach (var item in composition)
            {
                var rangeId = item.CompositionalRangeId;
                var id = mineralDatabase.FindCompositionalRangeFromRawGuid(rangeId);
                var value = item.Value;
                var density = mineralDatabase.CompositionalRangesById[id].Density;

                // Despite its name, this is the fraction times the pixel count, that is a weighted
                // pixel count, not a percentage.
                var massPercentage = value * pixelCount;
                var areaInMicrons = propertyCalculator.CalculateAreaInMicronsSquared(massPercentage).Value;
                var volumeInMicronCubes = areaInMicrons * density;

                result[id] = new Models.Classification.VolumeWeight(value, massPercentage, areaInMicrons, volumeInMicronCubes);
            }

            return result;
        }
    }

    public class AssociationData
    {
        public AssociationData(
            SolidSolutions.SolidSolutionCompositionalRangeId compositionalRange,
            double perimeterLength)
        {
            this.CompositionalRangeId = compositionalRange;
            this.PerimeterLength = perimeterLength;
        }

        public SolidSolutions.SolidSolutionCompositionalRangeId CompositionalRangeId { get; private set; }

        public double PerimeterLength { get; private set; }
    }

    public class LiberationData
    {
        public LiberationData(
            Grain grain, 
            CompositionalRange compositionalRange, 
            double pixelArea,
            List<AssociationData> associations)
        {
            this._grainId = grain.Id;
            this.CompositionalRangeId = compositionalRange.GetTypeSafeId;
            this.PixelArea = pixelArea;

            this.Associations = associations;
        }

        // ReSharper disable once PrivateFieldCanBeConvertedToLocalVariable
        private Guid _grainId;

        public Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions.SolidSolutionCompositionalRangeId CompositionalRangeId { get; private set; }

        public double PixelArea { get; private set; }

        public List<AssociationData> Associations { get; private set; }
    }
}
