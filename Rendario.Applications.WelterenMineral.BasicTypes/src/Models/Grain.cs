/*
 * Models a grain as a database row tied to one particle and one compositional range, with its
 * mask, derived properties, per-range modal records and neighbour associations attached as related
 * objects. The main constructor builds the whole graph in one step, giving the mask this grain's
 * sequential Id. SetProperties and SetAssociations fill in measurements and neighbours afterwards,
 * so PropertyData must already exist, from that constructor or CreateBackgroundGrain. Bounds are
 * stored as four corner integers and rebuilt into a Rectangle on read. Point tests check those
 * global bounds before reading the bounds-relative mask.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Math;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("Grains")]
    public class Grain: IGrain {
        /* Required for database. */
        [Obsolete]
        public Grain() {
            // Only the record list is created here; the mask, properties and associations stay
            // null until the other constructor or CreateBackgroundGrain assigns them.
            ModalMinRecords = new System.Collections.Generic.List<ModalMinRecord>();
        }

        public Grain(Guid tilesetId, Particle particle, ICompositionalRange compositionalRange, Rectangle bounds,
            System.Collections.Generic.IReadOnlyDictionary<SolidSolutionCompositionalRangeId, ModalMinRecord.ModalValue> mineralConcentrations) :
            this()
        {
            // A new sequential Guid becomes this grain's key, and the mask below reuses it as its
            // own key.
            Id = DatabaseGuidFactory.NextSequentialGuid();
            CompositionalRange = compositionalRange.GetTypeSafeId.CompositionalRange;
            CompositionalRangeId = compositionalRange.Id;
            ParticleId = particle.Id;
            // Right and Bottom are exclusive edges (Left + Width, Top + Height). Bounds (10, 20,
            // 5, 4) store MinX 10, MinY 20, MaxX 15 and MaxY 24, and RegionBounds rebuilds the
            // same rectangle from them.
            RegionBounds_MinX = bounds.Left;
            RegionBounds_MinY = bounds.Top;
            RegionBounds_MaxX = bounds.Right;
            RegionBounds_MaxY = bounds.Bottom;

            // The mask starts with no pixel data, so IsPointInGrain counts every point inside the
            // bounds as part of the grain.
            MaskData = new GrainMask(Id, null);
            // Creates one modal record per range entry, each with the tileset id, the pixel and
            // greens areas and a back-reference to this grain; an empty dictionary gives an empty
            // list.
            ModalMinRecords = mineralConcentrations.Select(kvp =>
            {
                var modalValue = kvp.Value;
                return new ModalMinRecord(tilesetId, kvp.Key, modalValue.PixelArea, modalValue.GreensArea, this);
            }).ToList();
            PropertyData = new GrainProperties(this);
            Associations = new System.Collections.Generic.List<GrainAssociation>();
        }
        
        [Obsolete]
        public void SetCompositionalRange(CompositionalRange compositionalRange) {
            CompositionalRangeId = compositionalRange.Id;
            CompositionalRange = compositionalRange;
        }

        /// <summary>
        /// Unwraps each unit-typed argument to its raw number and copies it into PropertyData, so
        /// PropertyData must already exist. A null stageCentroid leaves both centroid coordinates
        /// null, and the ellipse minor axis is what goes into EquivalentEllipseSizeMicrons.
        /// </summary>
        public void SetProperties(AreaMicronsSquared pixelArea, AreaMicronsSquared greensArea, Point[] perimeter, LengthMicrons perimeterLengthMicrons, double esd,
            bool isLongAcquisition, WeightGrams weight, PointDouble stageCentroid, LengthMicrons maximumInscribedCircleDiameter,
            PointDouble maximumInscribedCircleStageCoordinates, LengthMicrons equivalentCircleDiameter, LengthMicrons equivalentEllipseMinorAxis, LengthMicrons longAxis)
        {
            PropertyData.PixelArea = pixelArea.Value;
            PropertyData.GreensArea = greensArea.Value;
            PropertyData.Perimeter = perimeter;
            PropertyData.PerimeterLengthMicrons = perimeterLengthMicrons.Value;
            PropertyData.ESD = esd;
            PropertyData.IsLongAcquisition = isLongAcquisition;
            PropertyData.Weight = weight.Value;
            PropertyData.StageCentroidX = stageCentroid?.X;
            PropertyData.StageCentroidY = stageCentroid?.Y;
            PropertyData.MaximumInscribedCircleDiameterMicrons = maximumInscribedCircleDiameter.Value;
            PropertyData.MaxInscribedCircleStageCoordinates = maximumInscribedCircleStageCoordinates;
            PropertyData.EquivalentCircleDiameterMicrons = equivalentCircleDiameter.Value;
            PropertyData.EquivalentEllipseSizeMicrons = equivalentEllipseMinorAxis.Value;
            PropertyData.LongAxisMicrons = longAxis.Value;
        }

        /// <summary>
        /// Replaces the association list rather than adding to it: each entry becomes one
        /// GrainAssociation from this grain's Id to the key grain, carrying the length's raw value.
        /// </summary>
        public void SetAssociations(System.Collections.Generic.Dictionary<Grain, LengthMicrons> associations) {
            Associations = associations
                .Select(a => new GrainAssociation(Id, a.Key, a.Value.Value)).ToList();
        }

        /// <summary>
        /// This is the same Guid.Empty value as Particle.BackgroundParticleId, so the background
        /// grain and background particle share one fixed key.
        /// </summary>
        public static Guid BackgroundGrainId => Guid.Empty;

        /// <summary>
        /// Builds the placeholder grain for background pixels from the fixed empty Id and a fresh
        /// background particle for the tileset, set as both ParticleId and the Particle navigation.
        /// It uses the first range of the background mineral (First throws if there is none), zero
        /// bounds and no modal records. A zero-size rectangle contains no point, so IsPointInGrain
        /// is always false for this grain.
        /// </summary>
        public static Grain CreateBackgroundGrain(IMineralDatabase mineralDatabase, Guid tilesetId) {
            var backgroundParticle = Particle.CreateBackgroundParticle(tilesetId);
            var backgroundCompositionalRange =
                mineralDatabase.BackgroundMineralDefinition.CompositionalRanges.First();
            var backgroundGrain =new Grain() {
                Id = BackgroundGrainId,
                CompositionalRange = backgroundCompositionalRange,
                CompositionalRangeId = backgroundCompositionalRange.Id,
                ParticleId = backgroundParticle.Id,
                Particle = backgroundParticle,
                RegionBounds_MinX = 0,
                RegionBounds_MinY = 0,
                RegionBounds_MaxX = 0,
                RegionBounds_MaxY = 0,
                ModalMinRecords = new System.Collections.Generic.List<ModalMinRecord>()
            };
            // These children are attached after the initializer because each needs the finished
            // grain or its Id.
            backgroundGrain.MaskData = new GrainMask(backgroundGrain.Id, null);
            backgroundGrain.PropertyData = new GrainProperties(backgroundGrain);
            backgroundGrain.Associations = new System.Collections.Generic.List<GrainAssociation>();
            return backgroundGrain;
        }
        
        
        /* Main data storage keys. */
        [Key]
        public virtual Guid Id { get; protected set; }

        public virtual Guid ParticleId { get; protected set; }

        public virtual Particle Particle { get; protected set; }

        public virtual Guid CompositionalRangeId { get; protected set; }

        [ForeignKey(nameof(CompositionalRangeId))]
        public virtual CompositionalRange CompositionalRange { get; protected set; }

        public virtual System.Collections.Generic.List<ModalMinRecord> ModalMinRecords { get; protected set; }

        #region Bounding Rect / Region
        /* Bounding Rect / Region */
        [NotMapped]
        public System.Drawing.Rectangle RegionBounds => new System.Drawing.Rectangle(RegionBounds_MinX, RegionBounds_MinY,
            RegionBounds_MaxX - RegionBounds_MinX, 
            RegionBounds_MaxY - RegionBounds_MinY);
        /// <summary>
        /// These are the persisted corners of RegionBounds; the Max values are exclusive, so the
        /// width is MaxX - MinX.
        /// </summary>
        public virtual int RegionBounds_MinX { get; protected set; }
        public virtual int RegionBounds_MinY { get; protected set; }
        public virtual int RegionBounds_MaxX { get; protected set; }
        public virtual int RegionBounds_MaxY { get; protected set; }
        #endregion

        public bool IsPointInGrain(Point globalStitchedPosition) => IsPointInGrain(globalStitchedPosition.X, globalStitchedPosition.Y);

        /// <summary>
        /// Bounds are tested first because the mask covers only the bounding rectangle, and a
        /// missing or empty mask makes the whole rectangle count. Otherwise the point is shifted
        /// into mask coordinates and channel 0 is read as [row, column]. With bounds at (10, 20),
        /// point (14, 23) reads Mask[3, 4, 0], and any non-zero byte means inside.
        /// </summary>
        public bool IsPointInGrain(int globalPositionX, int globalPositionY) {
            //Note - RegionBounds is a global location, and MaskData is stored relative to the bounding rect.
            var boundingRect = RegionBounds;
            if (!boundingRect.Contains(globalPositionX, globalPositionY)) {
                return false;
            }
            if (MaskData == null || MaskData.Mask == null || MaskData.Mask.Length == 0) {
                return true;
            }
            var maskPosition = new Point(globalPositionX - boundingRect.X, globalPositionY - boundingRect.Y);
            return MaskData.Mask[maskPosition.Y, maskPosition.X, 0] != 0;
        }

        public virtual GrainMask MaskData { get; protected set; }

        /// <summary>
        /// This is a read-only interface view of the same PropertyData object.
        /// </summary>
        [NotMapped]
        public IGrainProperties Properties => PropertyData;

        public virtual GrainProperties PropertyData { get; protected set; }
        
        public virtual System.Collections.Generic.List<GrainAssociation> Associations { get; protected set; }
    }
}
