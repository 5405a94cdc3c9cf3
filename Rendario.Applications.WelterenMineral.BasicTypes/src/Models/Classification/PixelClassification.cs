/*
 * Stores one measured point's classification result as a table row: count rate, rounded
 * confidence, dominant compositional range, global position, represented-region bounds and area,
 * plus the per-range concentrations kept as a JSON string. The main constructor builds the
 * composition list from the supplied dictionary, or builds a single placeholder entry when the
 * dominant range is the unclassified one. CreateFromDatabase fills the raw columns directly
 * instead. EncodedComposition and CompositionStore are kept in step by the property's setter, and
 * reads decode the JSON lazily into a cache. GlobalBounds converts between a Rectangle and four
 * nullable columns.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.Linq;
    using BasicTypes.Classification;
    using Rendario.Applications.WelterenMineral.BasicTypes.Annotations;
    using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
    using Rendario.Applications.WelterenMineral.Utils;
    using Rendario.Applications.WelterenMineral.Utils.Databases;
    using Newtonsoft.Json;

    [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor")]
    [Table("PixelClassifications")]
    public class PixelClassification
    {
        /// <summary>
        /// Auto type-name handling lets reads honour $type entries in the stored JSON. The
        /// EncodedComposition setter serializes without these settings and uses only indented
        /// formatting.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.Indented}    ;

        /// <summary>
        /// Decoded form of CompositionStore. It is null until first read or set, and it stays null
        /// while the store is null, so each read tries the decode again.
        /// </summary>
        [NotMapped]
        private List<PixelEncodedComposition> _compositionCache;

        /// <summary>
        /// Chains to the empty protected constructor and then assigns every mapped column.
        /// Assigning EncodedComposition also writes CompositionStore through its setter.
        /// </summary>
        public PixelClassification(
            Guid measuredPointId,
            double countRate,
            double analysisConfidence,
            IReadOnlyDictionary<SolidSolutionCompositionalRangeId, CompositionResult> composition,
            ICompositionalRange dominantCompositionalRange,
            Point globalPosition,
            Rectangle globalRepresentedRegion,
            double areaMicronSq)
            : this()
        {
            MeasuredPointId = measuredPointId;
            CountRate = countRate;
            // Keeps three decimals: 0.12345 becomes 123.45, rounds to 123 and is stored as 0.123.
            // Math.Round rounds halves to even by default.
            AnalysisConfidence = Math.Round(1000 * analysisConfidence) / 1000.0;
            // For the unclassified range the supplied composition is ignored. One entry is stored
            // instead, with value 1.0 at species position (0,0), naming the unclassified solid
            // solution.
            if (dominantCompositionalRange.Id == SolidSolutionCompositionalRangeId.Unclassified.CompositionalRange.Id)
            {
                EncodedComposition = new List<PixelEncodedComposition>()
                {
                    new PixelEncodedComposition()
                    {
                        CompositionalRangeId = dominantCompositionalRange.Id,
                        RangeName = dominantCompositionalRange.Name,
                        SolidSolution = SolidSolutionCompositionalRangeId.Unclassified.SolidSolutionName.AsString,
                        Value = 1.0,
                        SpeciesPosition = new PointF(0, 0)
                    }
                };
            }
            else
            {
                // Otherwise there is one entry per dictionary pair, in the dictionary's
                // enumeration order. Each entry carries the range id and name, the solid-solution
                // name, the concentration and the species position.
                EncodedComposition = composition
                    .Select(kvp => new PixelEncodedComposition()
                    {
                        CompositionalRangeId = kvp.Key.CompositionalRange.Id,
                        RangeName = kvp.Key.CompositionalRange.Name,
                        SolidSolution = kvp.Key.SolidSolutionName.AsString,
                        Value = kvp.Value.Concentration,
                        SpeciesPosition = kvp.Value.Position
                    }).ToList();
            }

            DominantCompositionalRangeId = dominantCompositionalRange.Id;
            GlobalPositionX = globalPosition.X;
            GlobalPositionY = globalPosition.Y;
            // Stores Left, Right, Top and Bottom, so a 5 by 3 region at (10, 20) becomes MinX 10,
            // MaxX 15, MinY 20, MaxY 23.
            GlobalRepresentedRegionBounds = new GlobalBounds(globalRepresentedRegion);
            AreaMicronSq = areaMicronSq;
        }

        /// <summary>
        /// As above, with the mask of the pixels the point represents (no column holds it).
        /// </summary>
        public PixelClassification(
            Guid measuredPointId,
            double countRate,
            double analysisConfidence,
            IReadOnlyDictionary<SolidSolutionCompositionalRangeId, CompositionResult> composition,
            ICompositionalRange dominantCompositionalRange,
            Point globalPosition,
            Rectangle globalRepresentedRegion,
            double areaMicronSq,
            byte[,,] mask)
            : this(measuredPointId, countRate, analysisConfidence, composition, dominantCompositionalRange, globalPosition, globalRepresentedRegion, areaMicronSq)
        {
            // Set after the chained constructor has stored all other values; the mask lives only
            // in memory.
            Mask = mask;
        }

        [NotMapped]
        public byte[,,] Mask { get; private set; }

        [SuppressMessage("ReSharper", "ArrangeAccessorOwnerBody")]
        protected PixelClassification()
        {
        }

        /// <summary>
        /// A classification read back by a raw query; the mask is decoded from the measured point's
        /// represented-region mask (null when the whole represented region counts).
        /// </summary>
        public static PixelClassification CreateFromDatabase(Guid id, double? analysisConfidence, double countRate,
            string compositionStore, Guid dominantCompositionalRangeId, int globalX, int globalY, double areaMicronSq,
            byte[] encodedMask, int minX, int minY, int maxX, int maxY)
        {
            // Uses the protected constructor and this class's protected setters. Unlike the main
            // constructor, confidence is not rounded here and may be null. Only the raw
            // CompositionStore is set, so EncodedComposition decodes it on first access. All four
            // bounds are set here, so GlobalRepresentedRegion uses them rather than the 1 by 1
            // fallback.
            return new PixelClassification
            {
                MeasuredPointId = id,
                AnalysisConfidence = analysisConfidence,
                CountRate = countRate,
                CompositionStore = compositionStore,
                DominantCompositionalRangeId = dominantCompositionalRangeId,
                GlobalPositionX = globalX,
                GlobalPositionY = globalY,
                AreaMicronSq = areaMicronSq,
                GlobalRepresentedRegionBounds = new GlobalBounds { MinX = minX, MinY = minY, MaxX = maxX, MaxY = maxY },
                Mask = encodedMask?.DeserialseToMultiDimensionalArray()
            };
        }


        /// <summary>
        /// The measured point's id is the primary key, stored in column Id, so there is at most one
        /// classification row per measured point.
        /// </summary>
        [Key]
        [Column("Id")]
        public virtual Guid MeasuredPointId { get; set; }

        [ForeignKey(nameof(MeasuredPointId))]
        [AllowedNull]
        public virtual MeasuredPoint MeasuredPoint { get; protected set; }

        public virtual double CountRate { get; protected set; }

        public virtual double? AnalysisConfidence { get; protected set; }

        [Obsolete]
        public virtual string CompositionStore { get; protected set; }

        [NotMapped]
        public List<PixelEncodedComposition> EncodedComposition
        {
            get
            {
                // The JSON is decoded once. Later direct changes to CompositionStore are not seen
                // by a cache that is already filled.
                if (_compositionCache == null)
                {
                    var jsonString = CompositionStore;

                    _compositionCache = jsonString == null 
                        ? null 
                        : JsonConvert.DeserializeObject<List<PixelEncodedComposition>>(jsonString, SerializerSettings);
                }

                return _compositionCache;
            }
            [SuppressMessage("ReSharper", "RedundantNameQualifier")]
            set
            {
                // Cache and store are written together, so later reads return this same list
                // instance without decoding.
                _compositionCache = value;
                CompositionStore = value == null ? null : JsonConvert.SerializeObject(value, Formatting.Indented);
            }
        }

        public virtual Guid DominantCompositionalRangeId { get; protected set; }

        [ForeignKey(nameof(DominantCompositionalRangeId))]
        [AllowedNull]
        public virtual CompositionalRange DominantCompositionalRange { get; protected set; }

        [Obsolete]
        public void SetDominantCompositionalRangeForTesting(CompositionalRange cr)
        {
            // An existing navigation value is never overwritten; FieldAccessException is thrown
            // instead. Only the navigation is set, and DominantCompositionalRangeId is left as it
            // is.
            if (DominantCompositionalRange != null)
            {
                throw new FieldAccessException("Cannot set the compositional range if it's already set. this function is " +
                                               "only intended for unit testing development and not to be used in " +
                                               "production code");
            }

            DominantCompositionalRange = cr;
        }

        public Point GlobalPosition => new Point(x: GlobalPositionX, y: GlobalPositionY);

        public virtual int GlobalPositionX { get; protected set; }

        public virtual int GlobalPositionY { get; protected set; }

        public virtual double AreaMicronSq { get; protected set; }

        [NotMapped]
        public Rectangle GlobalRepresentedRegion
        {
            get
            {
                // Falls back to a 1 by 1 rectangle at GlobalPosition when any bound is null.
                return GlobalRepresentedRegionBounds.HasValues
                    ? (Rectangle) GlobalRepresentedRegionBounds
                    : new Rectangle(GlobalPosition, new Size(1, 1));
            }
        }

        [ComplexType]
        public class GlobalBounds
        {
            public int? MinX { get; set; }

            public int? MaxX { get; set; }

            public int? MinY { get; set; }

            public int? MaxY { get; set; }

            public GlobalBounds(Rectangle region)
            {
                MinX = region.Left;
                MaxX = region.Right;
                MinY = region.Top;
                MaxY = region.Bottom;
            }

            public GlobalBounds()
            {
            }

            public bool HasValues => MinX.HasValue && MaxX.HasValue && MinY.HasValue && MaxY.HasValue;

            /// <summary>
            /// Width and height are max minus min, the inverse of the Rectangle constructor above:
            /// bounds 10, 15, 20, 23 give back X 10, Y 20, width 5, height 3. Any null bound makes
            /// .Value throw InvalidOperationException, so check HasValues first.
            /// </summary>
            public static explicit operator System.Drawing.Rectangle(GlobalBounds bounds)
                => new Rectangle
                {
                    X = bounds.MinX.Value,
                    Y = bounds.MinY.Value,
                    Width = (bounds.MaxX - bounds.MinX).Value,
                    Height = (bounds.MaxY - bounds.MinY).Value,
                };

        }

        /// <summary>
        /// Mapped onto the same row as a complex value. GlobalRepresentedRegion dereferences it, so
        /// it must be assigned before that property is read.
        /// </summary>
        public virtual GlobalBounds GlobalRepresentedRegionBounds { get; protected set; }
    }
}
