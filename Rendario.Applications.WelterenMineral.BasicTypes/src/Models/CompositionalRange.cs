/*
 * Models one named region of a solid solution's compositional space, stored as a table row with a
 * colour and an outline of points. The outline is persisted in RangeStore as a JSON string of
 * integer points and is exposed as floating-point points through a lazily filled cache, so the two
 * forms can differ until the cache is rebuilt. A range either covers the whole solution
 * (EntireRangeFlag) or carries explicit points. It belongs to a
 * SolidSolutionCompositionalRangeDefinition, which supplies the solid solution name for its
 * type-safe id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("SolidSolutionCompositionalRange")]
    public class CompositionalRange : ICompositionalRange
    {
        private const int ExpectedMaximumValue = 100;

        #region Type-Safe Id

        /// <summary>
        /// Reads through EncompassingSolidSolution, so SolidSolutionCompositionalRangeDefinition
        /// and its SolidSolution must be set; ranges made by CreateFullRange have no definition.
        /// </summary>
        [NotMapped]
        public SolidSolutionCompositionalRangeId GetTypeSafeId =>
            new SolidSolutionCompositionalRangeId(EncompassingSolidSolution, this);

        #endregion

        public override string ToString()
        {
            return $"SSCR: {SolidSolutionCompositionalRangeDefinition?.SolidSolution.Name} - {Name}";
        }

        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual Guid SolidSolutionCompositionalRangeDefinitionId { get; protected set; }

        [ForeignKey("SolidSolutionCompositionalRangeDefinitionId")]
        public virtual SolidSolutionCompositionalRangeDefinition SolidSolutionCompositionalRangeDefinition { get; protected set; }

        [NotMapped]
        public SolidSolutionName EncompassingSolidSolution =>
            SolidSolutionCompositionalRangeDefinition.SolidSolution.NameTypeSafe;

        [Obsolete]
        public void SetSolidCompositionalRangeForTests(SolidSolutionCompositionalRangeDefinition s)
        {
            SolidSolutionCompositionalRangeDefinition = s;
            SolidSolutionCompositionalRangeDefinitionId = s.Id;
        }

        public virtual string Name { get; protected set; }
        public virtual bool EntireRangeFlag { get; protected set; }

        // Has been flagged as impossible on this instrument
        public virtual bool Impossible { get; protected set; }

        // is enabled for analysis
        [NotMapped]
        public virtual bool Enabled { get; set; }

        /// <summary>
        /// Enabled is not mapped, so a loaded range has it false, and IsValid is false too, until
        /// code sets it; among the factories only CreateFullRange sets it to true.
        /// </summary>
        public bool IsValid => Enabled && !Impossible;

        [Column("Colour")]
        public virtual string ColourStore { get; protected set; }

        [NotMapped]
        public Color Colour
        {
            // The colour round-trips through the hex string in ColourStore, which is the value
            // stored in the Colour column.
            get => this.ColourStore.FromHexString();
            set => this.ColourStore = value.ToHexString();
        }

        public virtual string RangeStore { get; set; }

        // a cache
        [NotMapped]
        private List<PointF> _pointsCache;

        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented
        };

        [NotMapped]
        public List<PointF> Points
        {
            // The returned list is the cache itself, so editing it changes what later reads return
            // but does not update RangeStore.
            get
            {
                // The first read deserializes RangeStore as integer points and converts each one
                // to PointF. A null RangeStore yields an empty list, which is cached as well.
                // After that, assigning RangeStore directly is not seen until the Points setter
                // replaces the cache.
                if (_pointsCache == null)
                {
                    var pointToCacheWith = (RangeStore != null
                        ? JsonConvert.DeserializeObject<List<Point>>(RangeStore, SerializerSettings)
                        : null);
                    _pointsCache = pointToCacheWith?.Select(p => new PointF(p.X, p.Y)).ToList() ?? new List<PointF>();
                }
                if (_pointsCache != null)
                    return _pointsCache;
                return new List<PointF>();
            }
            set
            {
                if (value != null)
                {
                    // The cast to int truncates toward zero. A point at (12.7, 40.2) is stored as
                    // (12, 40) while the cache keeps (12.7, 40.2), so the fractions are lost only
                    // once the cache is rebuilt from RangeStore.
                    var finalPoint = value.Select(p => new Point { X = (int)p.X, Y = (int)p.Y }).ToList();
                    RangeStore = JsonConvert.SerializeObject(finalPoint);
                    // A copy is cached, so later changes to the caller's list do not reach this
                    // range.
                    _pointsCache = value.ToList();
                }
                else
                {
                    RangeStore = null;
                    _pointsCache = null;
                }
            }
        }

        public static CompositionalRange CreateRangeForTests(Guid id, string name, Color colour, bool entireRangeFlag,
            SolidSolutionCompositionalRangeDefinition solidSolutionCompositionalRangeDefinition)
        {
            return new CompositionalRange
            {
                Id = id,
                Name = name,
                ColourStore = colour.ToHexString(),
                EntireRangeFlag = entireRangeFlag,
                SolidSolutionCompositionalRangeDefinition = solidSolutionCompositionalRangeDefinition,
                _pointsCache = null
            };
        }

        [Obsolete]
        public static CompositionalRange CreateRangeForTests(Guid id, string name, Color colour,
            List<PointF> points, SolidSolutionCompositionalRangeDefinition solidSolutionCompositionalRangeDefinition)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));
            // Both coordinates must lie between 0 and 100 inclusive: (100, 0) passes, while
            // (100.5, 0) or (-1, 5) throws.
            if (points.Any(p => p.X > ExpectedMaximumValue || p.Y > ExpectedMaximumValue))
            {
                throw new ArgumentOutOfRangeException($"The points must be bounded within the range 0 -> {ExpectedMaximumValue} ");
            }
            if (points.Any(p => p.X < 0 || p.Y < 0))
                throw new ArgumentOutOfRangeException($"The points must be bounded within the range 0 -> {ExpectedMaximumValue} ");

            var c = CreateRangeForTests(id, name, colour, false, solidSolutionCompositionalRangeDefinition);
            // Only the cache is set, so Points returns these points while RangeStore stays null
            // and nothing about the outline is persisted.
            c._pointsCache = points;

            return c;
        }

        public static CompositionalRange CreateFullRange(string solidSolutionName, Color c)
        {
            return new CompositionalRange
            {
                Id = GuidUtility.CreateSolidSolutionCompositionalRangeGuid(solidSolutionName),
                Name = "All",
                ColourStore = c.ToHexString(),
                EntireRangeFlag = true,
                SolidSolutionCompositionalRangeDefinition = null, // otherwise circular reference
                _pointsCache = null,
                Enabled = true
            };
        }

        /// <summary>
        /// Points is assigned through its setter, so RangeStore is filled and the cache holds a
        /// copy; a null list leaves RangeStore null and makes Points read back empty.
        /// </summary>
        public static CompositionalRange CreateRangeWithPoints(string name, Color c, List<PointF> points)
        {
            return new CompositionalRange
            {
                Id = GuidUtility.CreateSolidSolutionCompositionalRangeGuid(name),
                Name = name,
                ColourStore = c.ToHexString(),
                EntireRangeFlag = false,
                Points = points
            };
        }

        public CompositionalRange() { }

        public CompositionalRange(SolidSolutionCompositionalRangeDefinition definition, string rangeName, System.Windows.Media.Color colour, bool entireRange)
        {
            // The id is derived from the solid solution name and the range name joined by a
            // hyphen, so the definition and its SolidSolution must not be null.
            Id = GuidUtility.CreateSolidSolutionCompositionalRangeGuid(definition.SolidSolution.Name + "-" + rangeName);
            SolidSolutionCompositionalRangeDefinition = definition;
            Name = rangeName;
            EntireRangeFlag = entireRange;
            UpdateColour(colour);
        }

        public void UpdateColour(System.Windows.Media.Color colour)
        {
            ColourStore = colour.ToHexString();
        }
    }
}
