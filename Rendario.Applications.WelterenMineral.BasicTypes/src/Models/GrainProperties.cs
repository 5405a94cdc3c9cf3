using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// Contains additional properties of an individual Grain.
    /// New in WelterenMineral v3.2, should be expected to grow over time as more grain-related properties are implemented.
    /// 
    /// The idea here is that since a Grain is written once via BulkInsert-style commands and never updated,
    /// a Grain should never have to be joined to any of its properties while reading grains.
    /// 
    /// We can do this by having a table of GrainProperties that shares the same id, but does not define a formal
    /// Foreign Key relationship.  Since Ids are never updated on a Grain, we do not need to worry about nulling
    /// the GrainProperty reference and we can simply treat Grain Properties as extra columns attached to a Grain and not
    /// induce any performance penalty until we actually need to map our data.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Table("GrainProperty")]
    public class GrainProperties : IGrainProperties
    {
        /// <summary>
        /// The backing field that transfers data to and from the _rawPerimeterData member.
        /// </summary>
        private readonly EncodedPointArray _perimeterEncodedField;

        /// <summary>
        /// Id is copied from the grain so this row shares the grain's key and can be read as extra
        /// columns without a join; the grain must already have its final Id.
        /// </summary>
        public GrainProperties(Grain grain)
            : this()
        {
            Grain = grain;
            Id = grain.Id;
            // An empty perimeter, not null, so the bulk insert accessor returns the encoded data
            // rather than null for a freshly built instance.
            Perimeter = new Point[0];
        }

        /// <summary>
        /// Warning, parameterless constructor is only used during nhiberate mapping, use the main constructor for normal
        /// code. Nhibernate does not use the constructor to create objects, but RavenDb does :|. Its easiest to just propagate
        /// the change here.
        /// </summary>
        [Obsolete]
        protected GrainProperties()
        {
            // The encoder reads and writes _rawPerimeterData through these delegates, so every
            // constructor must run this or Perimeter will throw on a null field.
            _perimeterEncodedField = new EncodedPointArray(() => _rawPerimeterData, value => { _rawPerimeterData = value; });
        }

        #region Persistent Properties
        [Key]
        [ForeignKey("Grain")]
        public virtual Guid Id { get; protected set; }

        public virtual Grain Grain { get; protected set; }

        public virtual double PixelArea { get; internal set; }

        public virtual double GreensArea { get; internal set; }

        public virtual double Weight { get; internal set; }

        [Column("Perimeter")]
        protected internal virtual string _rawPerimeterData { get; set; }

        /// <summary>
        /// Please disregard.  This is needed to get performant bulk inserts in mssql, but all other purposes of this interface member
        /// should be deemed "private" and might be refactored away in the future.
        /// 
        /// There are multiple special cases for null (and thus we check for null only on the Perimeter property, not the _rawPerimeterData)
        /// to preserve nullable type even though mssql disallows nulls in most places we use a string.Empty instead.
        /// </summary>
        [Obsolete]
        public string GetRawPerimeterDataForBulkInsertAndYouShouldNotUseThisElsewhereWithoutCarefullyThinkingAboutItNumNuts()
        {
            // Null is decided from the decoded Perimeter rather than the raw string, because the
            // stored column may hold an empty string where the perimeter was null.
            if (Perimeter == null)
                return null;

            return _rawPerimeterData;
        }

        [NotMapped]
        public Point[] Perimeter {
            // Each get decodes the stored string again, so callers in a loop should cache the
            // returned array.
            get { return (Point[])_perimeterEncodedField; }
            set { _perimeterEncodedField.SetValue(value); }
        }

        /// <summary>
        /// The column name differs from the property name; keep the Column attribute if the
        /// property is renamed.
        /// </summary>
        [Column("PerimeterLength")]
        public virtual double PerimeterLengthMicrons { get; internal set; }
        public virtual double ESD { get; internal set; }

        public virtual bool IsLongAcquisition { get; internal set; }

        public virtual double? StageCentroidX { get; internal set; }

        public virtual double? StageCentroidY { get; internal set; }

        /// <summary>The centroid's stage position; null when none was stored.</summary>
        [NotMapped]
        public Welteren.Math.PointDouble StageCentroid => StageCentroidX is double x && StageCentroidY is double y ? new Welteren.Math.PointDouble { X = x, Y = y } : null;

        public virtual double? MaximumInscribedCircleDiameterMicrons { get; internal set; }

        public virtual double? MaximumInscribedCircleStageX { get; internal set; }

        public virtual double? MaximumInscribedCircleStageY { get; internal set; }

        [NotMapped]
        public Welteren.Math.PointDouble MaxInscribedCircleStageCoordinates
        {
            get { return MaximumInscribedCircleStageX is double x && MaximumInscribedCircleStageY is double y ? new Welteren.Math.PointDouble { X = x, Y = y } : null; }
            set { MaximumInscribedCircleStageX = value?.X; MaximumInscribedCircleStageY = value?.Y; }
        }

        public virtual double? EquivalentCircleDiameterMicrons { get; internal set; }

        public virtual double? EquivalentEllipseSizeMicrons { get; internal set; }

        public virtual double? LongAxisMicrons { get; internal set; }

        /// <summary>
        /// SVG path of the grain's outline, relative to its particle's top-left corner.
        /// </summary>
        public virtual string RenderPath { get; internal set; }

        #endregion
    }
}
