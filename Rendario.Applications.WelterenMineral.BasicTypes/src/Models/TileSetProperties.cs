/*
 * Holds per-tile-set settings for two BSE ranges, each with a threshold, a colour, an optional
 * proportion, a density and a range type. Range 1 and range 2 map to the porosity and organics
 * columns. Colours are stored as hex strings and parsed into WPF colours on every read. The Id is
 * both the key and the foreign key to the tile set, so each tile set has at most one set of
 * properties.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Windows.Media;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    public class TileSetProperties
    {
        /// <summary>
        /// The constructor applies these defaults: range 1 gets threshold 15 and white, and range 2
        /// gets threshold 25 and yellow.
        /// </summary>
        public static readonly string DefaultRange1Colour = Colors.White.ToHexString();
        public static readonly string DefaultRange2Colour = Colors.Yellow.ToHexString();

        public static readonly int DefaultRange1Threshold = 15;
        public static readonly int DefaultRange2Threshold = 25;

        /// <summary>
        /// Initialises a new instance of TileSetProperties.
        /// </summary>
        public TileSetProperties()
        {
            Range1Threshold = DefaultRange1Threshold;
            Range2Threshold = DefaultRange2Threshold;
            Range1ColourString = DefaultRange1Colour;
            Range2ColourString = DefaultRange2Colour;
        }

        [Key, ForeignKey("TileSet")]
        public virtual Guid Id { get; set; }

        public virtual TileSet TileSet { get; set; }

        [Column("PorosityThreshold")]
        public virtual int Range1Threshold { get; set; }

        [Column("PorosityColour")]
        protected virtual string Range1ColourString { get; set; }

        [NotMapped]
        public Color Range1Colour
        {
            // The stored string is parsed on each read, so a change to the string shows up on the
            // next read.
            get => (Color)ColorConverter.ConvertFromString(Range1ColourString);
            set => Range1ColourString = value.ToHexString();
        }

        /// <summary>
        /// Null means no proportion is stored. The constructor sets neither proportion.
        /// </summary>
        public virtual float? PorosityProportion { get; set; }

        [Column("OrganicsThreshold")]
        public virtual int Range2Threshold { get; set; }

        [Column("OrganicsColour")]
        protected virtual string Range2ColourString { get; set; }

        [NotMapped]
        public Color Range2Colour
        {
            get => (Color)ColorConverter.ConvertFromString(Range2ColourString);
            set => Range2ColourString = value.ToHexString();
        }

        public virtual float? OrganicsProportion { get; set; }

        /// <summary>
        /// The constructor does not set the densities, so they start at 0.
        /// </summary>
        [Column("PorosityDensity")]
        public virtual double Range1Density { get; set; }

        [Column("OrganicsDensity")]
        public virtual double Range2Density { get; set; }

        /// <summary>
        /// Neither type is set by the constructor, so both start at the enum's zero value.
        /// </summary>
        public BseRangeType Range1Type { get; set; }

        public BseRangeType Range2Type { get; set; }
    }
}
