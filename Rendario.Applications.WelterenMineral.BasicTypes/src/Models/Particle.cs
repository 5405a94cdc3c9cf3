/*
 * Models a particle as a bounding rectangle plus fragments whose masks and BSE images decide which
 * pixels inside it belong to it, with properties, composition, per-mineral data and grains
 * attached. Construction links each fragment back to the particle and creates a property row under
 * the particle's Id. Measurements arrive later through SetProperties and SetMineralProperty. Point
 * queries first test the particle's rectangle and then ask the fragments, and a point counts when
 * any fragment claims it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Report.Query.Common;
using Welteren.Math;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("Particles")]
    public class Particle: IParticle
    {
        /// <summary>
        /// This matches Grain.BackgroundGrainId, and CreateBackgroundParticle always uses it as the
        /// key.
        /// </summary>
        public static Guid BackgroundParticleId => Guid.Empty;

        protected Particle(Guid id, Guid tilesetId, Rectangle bounds, IList<ParticleFragment> particleFragments) {
            Id = id;
            TilesetId = tilesetId;
            RegionBounds_MinX = bounds.Left;
            RegionBounds_MinY = bounds.Top;
            RegionBounds_MaxX = bounds.Right;
            RegionBounds_MaxY = bounds.Bottom;

            // Each fragment gets its back-reference before the list is stored, so its ParticleId
            // matches this particle from the start.
            foreach (var p in particleFragments) {
                p.SetParticle(this);
            }

            // A List argument is kept as the same instance, so later changes by the caller show up
            // here; any other IList is copied.
            ParticleFragments = particleFragments as List<ParticleFragment> ?? particleFragments.ToList();
            // The property row is keyed by this particle's Id and starts with an empty perimeter.
            PropertyData = new ParticleProperties(this);
        }

        public Particle(Guid tilesetId, Rectangle bounds, IList<ParticleFragment> particleFragments)
            : this(DatabaseGuidFactory.NextSequentialGuid(), tilesetId, bounds, particleFragments) { }

        public static Particle CreateBackgroundParticle(Guid tilesetId) {
            // With zero-size bounds, Contains fails for every point, and with no fragments neither
            // point query can report a hit. The composition values are all zero.
            var particle = new Particle(BackgroundParticleId, tilesetId, new Rectangle(0, 0, 0, 0), new List<ParticleFragment>());
            particle.CompositionProperty = new ParticleCompositionProperty(particle, 0.0, 0.0, 0.0);
            return particle;
        }

        /// <summary>
        /// Copies the raw values into PropertyData; a null stageCentroid stores null for both
        /// coordinates.
        /// </summary>
        public void SetProperties(AreaMicronsSquared pixelAreaIncludingInternalPorosity, AreaMicronsSquared greensArea, Point[] perimeter, LengthMicrons perimeterLength, Point[] convexHull,
            double esd, PointDouble stageCentroid, LengthMicrons maximumInscribedCircleDiameter) {
            PropertyData.PixelAreaIncludingInternalPorosity = pixelAreaIncludingInternalPorosity.Value;
            PropertyData.GreensArea = greensArea.Value;
            PropertyData.Perimeter = perimeter;
            PropertyData.PerimeterLength = perimeterLength.Value;
            PropertyData.ConvexHull = convexHull;
            PropertyData.ESD = esd;
            PropertyData.StageCentroidX = stageCentroid?.X;
            PropertyData.StageCentroidY = stageCentroid?.Y;
            PropertyData.MaximumInscribedCircleDiameterMicrons = maximumInscribedCircleDiameter.Value;
        }

        public void SetMineralProperty(List<ParticleMineralProperty> data)
        {
            // Stores the caller's list itself, replacing any earlier list.
            ParticleMineralProperty  = data;
        }
        
        /* Required by EntityFramework. */
        [Obsolete]
        protected Particle() { }

        #region Queries

        /// <summary>
        /// One fragment whose own bounds and mask hold the point is enough; with no fragments the
        /// answer is false.
        /// </summary>
        public bool IsPointInParticle(Point point) {
            if (!RegionBounds.Contains(point)) {
                return false;
            }
            return ParticleFragments.Any(f => f.IsPointInFragment(point));
        }

        /// <summary>
        /// As above, and the point's BSE grey level must also lie above the background threshold (a pore
        /// inside a fragment's mask is background); a fragment without BSE data takes its mask alone.
        /// </summary>
        public bool IsPointInParticle(Point point, double backgroundBseThreshold) {
            if (!RegionBounds.Contains(point)) {
                return false;
            }
            // Fragments are tested in order, and the search stops at the first hit. The BSE array
            // is indexed relative to the fragment's bounds and is read only after
            // IsPointInFragment succeeds, so both offsets are non-negative and smaller than the
            // bounds' size. The comparison is strict: with a threshold of 40, a grey level of 40
            // counts as background and 41 counts as inside.
            return ParticleFragments.Any(f => f.IsPointInFragment(point)
                && (f.BSEData?.BSE == null || f.BSEData.BSE[point.Y - f.RegionBounds.Y, point.X - f.RegionBounds.X, 0] > backgroundBseThreshold));
        }

        #endregion

        #region Database Properties

        [Key]
        public virtual Guid Id { get; protected set; }

        /* Parent */
        public virtual TileSet TileSet { get; protected set; }
        public virtual Guid TilesetId { get; protected set; }
        
        #region Bounding Rect / Region
        /* Bounding Rect / Region */
        [NotMapped]
        public System.Drawing.Rectangle RegionBounds => new System.Drawing.Rectangle(RegionBounds_MinX, RegionBounds_MinY,
            RegionBounds_MaxX - RegionBounds_MinX, 
            RegionBounds_MaxY - RegionBounds_MinY);
        /// <summary>
        /// These are the persisted corners; the Max values are exclusive, matching Rectangle.Right
        /// and Bottom.
        /// </summary>
        public virtual int RegionBounds_MinX { get; protected set; }
        public virtual int RegionBounds_MinY { get; protected set; }
        public virtual int RegionBounds_MaxX { get; protected set; }
        public virtual int RegionBounds_MaxY { get; protected set; }
        #endregion

        /* Mapped Properties */
        public virtual System.Collections.Generic.List<ParticleFragment> ParticleFragments { get; protected set; }
        public virtual System.Collections.Generic.List<Grain> Grains { get; protected set; }
        public virtual ParticleProperties PropertyData { get; protected set; }
        public virtual ParticleCompositionProperty CompositionProperty { get; protected set; }
        public virtual System.Collections.Generic.List<ParticleMineralProperty> ParticleMineralProperty { get; protected set; }
        #endregion
    }
}
