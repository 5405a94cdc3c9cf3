/*
 * Models one piece of a particle: its bounding rectangle, its outline, and a pixel mask and BSE
 * image kept as separate objects on the same table under the fragment's Id. Point queries test the
 * rectangle, then map the point into mask coordinates by subtracting the rectangle's top-left
 * corner. The owning particle is attached with SetParticle, which Particle's constructor calls.
 * Porosity is attached with SetPorosity and is not persisted.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils.Databases;



namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("ParticleFragments")]
    public class ParticleFragment {
        
        /// <summary>
        /// The mask and BSE objects reuse the new Id as their key; bounds are stored as Left and
        /// Top plus exclusive Right and Bottom.
        /// </summary>
        public ParticleFragment(Rectangle bounds, byte[,,] mask, byte[,,] bse, Point[] perimeter) : this() {
            Id = DatabaseGuidFactory.NextSequentialGuid();
            RegionBounds_MinX = bounds.Left;
            RegionBounds_MinY = bounds.Top;
            RegionBounds_MaxX = bounds.Right;
            RegionBounds_MaxY = bounds.Bottom;
            Perimeter = perimeter;

            MaskData = new ParticleFragmentMask(Id, mask);
            BSEData = new ParticleFragmentBSE(Id, bse);
        }

        [Obsolete]
        protected ParticleFragment() {
            
        }

        /// <summary>
        /// Sets both the navigation and the foreign key so that the two agree.
        /// </summary>
        public void SetParticle(Particle particle) {
            Particle = particle;
            ParticleId = particle.Id;
        }

        /// <summary>
        /// Builds the same rectangle as RegionBounds from the same four stored values.
        /// </summary>
        [NotMapped]
        public System.Drawing.Rectangle GlobalBounds => new System.Drawing.Rectangle(RegionBounds_MinX, RegionBounds_MinY,
            RegionBounds_MaxX - RegionBounds_MinX, RegionBounds_MaxY - RegionBounds_MinY);
        
        [Key] public virtual System.Guid Id { get; protected set; }

        /// <summary>
        /// This is get-only and unmapped, so only the public constructor sets it; an instance made
        /// any other way has a null perimeter.
        /// </summary>
        [NotMapped]
        public System.Drawing.Point[] Perimeter { get; }

        /// <summary>
        /// Treats RegionBounds as an offset from the owning particle's minimum corner and adds the
        /// two. Bounds (5, 6, 10, 8) on a particle with MinX 100 and MinY 200 give (105, 206, 10,
        /// 8). Particle must be set before this is called.
        /// </summary>
        public System.Drawing.Rectangle GetFragmentBounds() {
            var rect = RegionBounds;
            return new System.Drawing.Rectangle(rect.Left + Particle.RegionBounds_MinX,
                rect.Top + Particle.RegionBounds_MinY,
                rect.Width, rect.Height);
        }

        /// <summary>
        /// Returns the whole mask array, not a slice, when the point lies in the bounds; otherwise
        /// returns null.
        /// </summary>
        public byte[,,] GetMaskImage(Point point) {
            if (!this.RegionBounds.Contains(point)) return null;
            return MaskData.Mask;
        }

        public Rectangle? GetFragmentBounds(Point point)
        {
           return !RegionBounds.Contains(point) ? (Rectangle?)null : RegionBounds;
        }

        public bool IsPointInFragment(Point point)
        {
            // A point outside the bounds gives false, and with no mask object every point in the
            // bounds counts. Otherwise channel 0 at [row, column], relative to the corner,
            // decides, and non-zero means inside.
            var bounds = RegionBounds;
            if (!bounds.Contains(point)) {
                return false;
            }
            var maskPoint =  new System.Drawing.Point(point.X - bounds.X, point.Y - bounds.Y);
            if (MaskData == null)
            {
                return true;
            }

            return MaskData.Mask[maskPoint.Y, maskPoint.X, 0] != 0;
        }
        
        /// <summary>
        /// The porosity found in this fragment, or null when none was found.
        /// </summary>
        [NotMapped]
        public ParticleFragmentPorosity Porosity { get; private set; }

        /// <summary>
        /// Replaces any earlier porosity; passing null clears it.
        /// </summary>
        public void SetPorosity(ParticleFragmentPorosity porosity) {
            Porosity = porosity;
        }

        [NotMapped]
        public System.Drawing.Rectangle RegionBounds => new System.Drawing.Rectangle(RegionBounds_MinX, RegionBounds_MinY,
            RegionBounds_MaxX - RegionBounds_MinX, RegionBounds_MaxY - RegionBounds_MinY);
        public virtual int RegionBounds_MinX { get; protected set; }
        public virtual int RegionBounds_MinY { get; protected set; }
        public virtual int RegionBounds_MaxX { get; protected set; }
        public virtual int RegionBounds_MaxY { get; protected set; }

        public virtual Guid ParticleId { get; protected set; }

        public virtual Particle Particle { get; protected set; }
        public virtual ParticleFragmentMask MaskData { get; protected set; }
        public virtual ParticleFragmentBSE BSEData { get; protected set; }
    }
}
