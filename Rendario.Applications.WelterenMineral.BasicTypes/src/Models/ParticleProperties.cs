/*
 * Stores a particle's measured properties in one row that is keyed by, and linked to, the
 * particle's Id. The perimeter and convex hull are kept as encoded strings in the Perimeter and
 * ConvexHull columns. EncodedPointArray wrappers, created in the parameterless constructor, read
 * and write those strings through the delegates they are given, which lets the point-array
 * properties sit over the stored text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using Rendario.Applications.WelterenMineral.Utils.Databases;


namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ParticleProperty")]
    public class ParticleProperties {
        [NotMapped] private readonly EncodedPointArray _perimeterEncodedField;
        [NotMapped] private readonly EncodedPointArray _convexHullEncodedField;
        
        /// <summary>
        /// Chains to the parameterless constructor first so the wrappers exist before Perimeter is
        /// given its empty array.
        /// </summary>
        public ParticleProperties(Particle particle) : this() {
            Particle = particle;
            Id = particle.Id;
            Perimeter = new Point[0];
        }
        
        [Obsolete]
        public ParticleProperties() {
            // Each wrapper reads and writes its raw string property through these delegates; the
            // string format belongs to EncodedPointArray.
            _perimeterEncodedField = new EncodedPointArray(() => _rawPerimeterData,
                value => { _rawPerimeterData = value; });
            _convexHullEncodedField = new EncodedPointArray(() => _rawConvexHullData,
                value => { _rawConvexHullData = value; });
        }

        [ForeignKey(nameof(Particle)), Key]
        public virtual System.Guid Id { get; protected set; }
        public virtual Particle Particle { get; protected set; }

        [Column("PixelArea")]
        public virtual double PixelAreaIncludingInternalPorosity { get; internal set; }

        public virtual double GreensArea { get; internal set; }



        [Column(nameof(Perimeter))]
        protected internal virtual string _rawPerimeterData { get; set; }

        public virtual double PerimeterLength { get; internal set; }

        public virtual double ESD { get; internal set; }

        [Column(nameof(ConvexHull))]
        protected virtual string _rawConvexHullData { get; set; }

        [NotMapped]
        public Point[] ConvexHull
        {
            // The cast to Point[] decodes the stored string using EncodedPointArray's conversion.
            get { return (Point[])_convexHullEncodedField; }
            set { _convexHullEncodedField.SetValue(value); }
        }

        public virtual double? StageCentroidX { get; internal set; }

        public virtual double? StageCentroidY { get; internal set; }

        /// <summary>The centroid's stage position; null when none was stored.</summary>
        [NotMapped]
        public Welteren.Math.PointDouble StageCentroid => StageCentroidX is double x && StageCentroidY is double y ? new Welteren.Math.PointDouble { X = x, Y = y } : null;

        public virtual double? MaximumInscribedCircleDiameterMicrons { get; internal set; }

        /// <summary>
        /// Returns the encoded perimeter string as stored, without decoding it.
        /// </summary>
        [Obsolete]
        public string GetRawEncodedPerimeterForBulkInsertAndYouShouldNotUseThisElsewhereWithoutCarefullyThinkingAboutItNumNuts() => _rawPerimeterData;

        #region Complex Properties

        [NotMapped]
        public Point[] Perimeter {
            get => _perimeterEncodedField;
            set => _perimeterEncodedField.SetValue(value);
        }

        #endregion

    }
}
