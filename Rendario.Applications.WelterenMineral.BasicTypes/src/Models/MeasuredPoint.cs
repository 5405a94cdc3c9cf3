using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// <para>Represents a measurement result, e.g. a spectrum, and associated data such as position within a set.</para>
    /// </summary>
    public class MeasuredPoint
    {
        /// <summary>
        /// Creates a new MeasuredPoint that has not been saved into a database.
        /// </summary>
        public static MeasuredPoint CreateNew(
            Guid tileSetId,
            Point tileId,
            Point position,
            Rectangle representedRegion,
            byte[,,] representedRegionMask,
            MeasuredSpectrum spectrum,
            int rawSpectrumId,
            double liveTime,
            double realTime)
        {
            // Sequential GUIDs are generated so new rows are appended in index order; the point is
            // never a long acquisition when created this way.
            return new MeasuredPoint(
                DatabaseGuidFactory.NextSequentialGuid(),
                tileSetId,
                tileId,
                position,
                representedRegion,
                representedRegionMask,
                spectrum,
                rawSpectrumId,
                liveTime,
                realTime,
                false);
        }

        /// <summary>
        /// This is a MeasuredPoint that was retrieved from a database.  There is some information that is
        /// stored in the database but is only relevant in certain contexts, and this use case is one of those.
        /// </summary>
        /// <param name="measuredPointId"></param>
        /// <param name="tileSetId"></param>
        /// <param name="tileId"></param>
        /// <param name="position"></param>
        /// <param name="representedRegion"></param>
        /// <param name="representedRegionMask"></param>
        /// <param name="liveTime"></param>
        /// <param name="realTime"></param>
        /// <param name="isLongCountAcquisition"></param>
        /// <param name="spectrum"></param>
        /// <param name="rawSpectrumId"></param>
        public static MeasuredPoint CreateExisting(
            Guid measuredPointId,
            Guid tileSetId,
            Point tileId,
            Point position,
            Rectangle representedRegion,
            byte[,,] representedRegionMask,
            MeasuredSpectrum spectrum,
            int rawSpectrumId,
            double liveTime,
            double realTime,
            bool isLongCountAcquisition)
        {
            return new MeasuredPoint(
                measuredPointId,
                tileSetId,
                tileId,
                position,
                representedRegion,
                representedRegionMask,
                spectrum,
                rawSpectrumId,
                liveTime,
                realTime,
                isLongCountAcquisition);
        }

        /// <summary>
        /// Creates a measured point that says it has already been saved into the database.
        /// The <paramref name="databaseEncodedRepresentedRegionMask"/> is the database encoded version
        /// of the mask
        /// </summary>
        /// <param name="measuredPointId"></param>
        /// <param name="tileSetId"></param>
        /// <param name="tileId"></param>
        /// <param name="position"></param>
        /// <param name="representedRegion"></param>
        /// <param name="databaseEncodedRepresentedRegionMask"></param>
        /// <param name="liveTime"></param>
        /// <param name="realTime"></param>
        /// <param name="isLongCountAcquisition"></param>
        /// <param name="spectrum"></param>
        /// <param name="rawSpectrumId"></param>
        /// <returns></returns>
        public static MeasuredPoint CreateExistingWithEncodedMask(
            Guid measuredPointId,
            Guid tileSetId,
            Point tileId,
            Point position,
            Rectangle representedRegion,
            byte[] databaseEncodedRepresentedRegionMask,
            MeasuredSpectrum spectrum,
            int rawSpectrumId,
            double liveTime,
            double realTime,
            bool isLongCountAcquisition)
        {
            // The mask is passed as null so the decoded array is not built here; the encoded bytes
            // are stored directly and decoded only when RepresentedRegionMask is first read.
            var toReturn = CreateExisting(measuredPointId, tileSetId, tileId, position, representedRegion, null, spectrum, rawSpectrumId, liveTime, realTime, isLongCountAcquisition);
            // A null encoded mask leaves the point without a mask, and InsideMask then accepts
            // every point.
            if (databaseEncodedRepresentedRegionMask != null)
            {
                toReturn._rawMaskData = databaseEncodedRepresentedRegionMask;
            }
            return toReturn;
        }

        /// <summary>
        /// Prefer using either the CreateExisting or CreateNew factory methods.
        /// </summary>
        private MeasuredPoint(
            Guid id,
            Guid tileSetId,
            Point tileId,
            Point position,
            Rectangle representedRegion,
            byte[,,] representedRegionMask,
            MeasuredSpectrum spectrum,
            int rawSpectrumId,
            double liveTime,
            double realTime,
            bool isLongCountAcquisition)
            : this() // This just initializes stuff that needs initializing for EF
        {
            this.Id = id;
            this.TileSetId = tileSetId;
            this.TileX = tileId.X;
            this.TileY = tileId.Y;
            this.PositionX = position.X;
            this.PositionY = position.Y;
            this.RepresentedRegionBounds = new Bounds(representedRegion);
            // Assigning the mask also serialises it into the raw column value, so both forms stay
            // in step.
            this.RepresentedRegionMask = representedRegionMask;
            this.MeasuredSpectrum = spectrum;
            this.RawSpectrumId = rawSpectrumId;
            this.LiveTime = liveTime;
            this.RealTime = realTime;
            this.IsLongAcquisition = isLongCountAcquisition;
        }

        /// <summary>
        /// Do not use for any purpose except entity framework
        /// </summary>
        protected MeasuredPoint()
        {
            // EF materialisation also goes through this constructor, so loaded points always have
            // a lock object and a non-null list.
            this.QuantifiedElements = new List<QuantifiedElement>();

            _lockObject = new object();
        }

        /// <summary>
        /// Use this method to set a MeasuredSpectrum.  It is an instance field, so there's not much of a
        /// better way to do this.
        /// </summary>
        /// <param name="spectrum"></param>
        public void SetSpectrum(MeasuredSpectrum spectrum)
        {
            this.MeasuredSpectrum = spectrum;
        }

        /// <summary>
        /// The sequential id
        /// </summary>
        public Guid Id { get; protected set; }

        /// <summary>
        /// The id of the set of tiles this is associated with
        /// </summary>
        public virtual Guid TileSetId { get; protected set; }
        public virtual TileSet TileSet { get; protected set; }

        /// <summary>
        /// The tile that this measurement was taken within
        /// </summary>
        public Point TileId => new Point(this.TileX, this.TileY);

        /// <summary>
        /// The position of this measurement
        /// </summary>
        public Point Position => new Point(this.PositionX, this.PositionY);

        /// <summary>
        /// The tile this measurement was taken within
        /// </summary>
        public virtual int TileX { get; protected set; }

        /// <summary>
        /// The tile this measurement was taken within
        /// </summary>
        public virtual int TileY { get; protected set; }

        /// <summary>
        /// The x position of this measurement
        /// </summary>
        public virtual int PositionX { get; protected set; }

        /// <summary>
        /// The y position of this measurement
        /// </summary>
        public virtual int PositionY { get; protected set; }

        /// <summary>
        /// The live time of this measurement
        /// </summary>
        public virtual double LiveTime { get; set; }

        /// <summary>
        /// The real time of this measurement
        /// </summary>
        public virtual double RealTime { get; set; }

        /// <summary>
        /// This is a new thing -- each measured point is associated with a "raw spectrum" -- each measured point
        /// is uniquely identified not just by its <paramref name="TileX"/>, <paramref name="TileY"/>,
        /// <paramref name="PositionX"/>, and <paramref name="PositionY"/>, but is also associated with this raw
        /// spectrum ID.
        /// </summary>
        public virtual int RawSpectrumId { get; set; }

        /// <summary>
        /// Tells us whether this point was the result of a long count acquisition, as opposed to an initial algorithm classification.
        /// </summary>
        public virtual bool IsLongAcquisition { get; set; }

        private byte[,,] _maskData;
        private readonly object _lockObject;

        /// <summary>
        /// The measured spectrum
        /// </summary>
        [NotMapped]
        public MeasuredSpectrum MeasuredSpectrum { get; protected set; }

        /// <summary>
        /// All the quantified elements that are associated with this point
        /// </summary>
        public virtual List<QuantifiedElement> QuantifiedElements { get; protected set; }

        /// <summary>
        /// The classification result
        /// </summary>
        public virtual PixelClassification PixelClassification { get; protected set; }

        /// <summary>
        /// Nothing but EF or unittests should use this method.
        /// </summary>
        /// <param name="p"></param>
        [Obsolete]
        public void SetPixelClassificationForTests(PixelClassification p)
        {
            // The classification can be set only once here; a second call throws instead of
            // replacing it.
            if (PixelClassification != null)
            {
                throw new FieldAccessException(
                    $"It seems like you're trying to set the pixel classification when it's already set. This function si intended for unit tests to populate a restricted field purely for unittests, not for production code");
            }

            this.PixelClassification = p;
        }

        /// <summary>
        /// Defines what area of x/y coordinates are represented by this point, as a rectangle object.
        /// </summary>
        [NotMapped]
        public Rectangle RepresentedRegion
        {
            get
            {
                // Without complete bounds the point covers just its own position as a 1 by 1
                // rectangle.
                if (!this.RepresentedRegionBounds.HasValues)
                {
                    return new Rectangle(this.Position, new Size(1, 1));
                }

                return (Rectangle) this.RepresentedRegionBounds;
            }
        }

        /// <summary>
        /// Defines what area of x/y coordinates are represented by this point, as a bounds object.
        /// In most cases, <see cref="MeasuredPoint.RepresentedRegion"/> should be used instead.
        /// </summary>
        public virtual Bounds RepresentedRegionBounds { get; protected set; }

        /// <summary>
        /// The full mask, if any
        /// </summary>
        [Column("RepresentedRegionMaskBitfieldLZ4")]
        protected virtual byte[] _rawMaskData { get; set; }

        /// <summary>
        /// Expert use only
        /// </summary>
        [Obsolete]
        public byte[] GetRawMaskDataForBulkInsertAndYouShouldNotUseThisElsewhereWithoutCarefullyThinkingAboutItNumNuts()
        {
            lock (_lockObject)
            {
                // Checked through the decoding getter, so a point with no mask in either form
                // yields null.
                if (this.RepresentedRegionMask == null)
                {
                    return null; // We don't want to serialize a representedRegion mask that has no mask
                }

                return _rawMaskData; // _rawMaskData is serialized in the desired format when the setter is called.
            }
        }

        /// <summary>
        /// Only set if the point was within an arbitrary mask. It is the same size as <see cref="RepresentedRegion"/>.
        /// </summary>
        [NotMapped]
        public byte[,,] RepresentedRegionMask
        {
            get
            {
                // Double-checked locking: the unlocked read avoids locking on every access, and
                // the second check inside the lock keeps two threads from both decoding the bytes.
                if (this._maskData == null)
                {
                    lock (_lockObject)
                    {
                        if (this._maskData == null)
                        {
                            // Returning inside the lock leaves _maskData null, so a later read
                            // tries again once raw data exists.
                            if (_rawMaskData == null)
                            {
                                return null;
                            }

                            this._maskData = _rawMaskData.DeserialseToMultiDimensionalArray();
                        }
                    }
                }

                return _maskData;
            }
            protected set
            {
                // Both fields are replaced under the same lock so a concurrent reader never sees
                // an array that does not match the raw bytes.
                lock (_lockObject)
                {
                    this._maskData = value;
                    this._rawMaskData = value.SerialiseToByteArray();
                }
            }
        }

        /// <summary>
        /// <para>
        /// Checks if a point with global coordinates (as if for <see cref="RepresentedRegion"/>) is inside the mask if it has one.
        /// </para>
        /// <para>
        /// This is true by default if there is no mask, but should be used by calling code that does not know if masks are in use.
        /// </para>
        /// <para>
        /// Note: This is carefully made to match the scan server behaviour.
        /// There is special case code that means the bottom right pixel is still valid.
        /// </para>
        /// </summary>
        public bool InsideMask(Point globalPoint)
        {
            if (this.RepresentedRegionMask != null)
            {
                // Global coordinates are shifted by the region's minimum, e.g. global (105, 42)
                // with MinX 100 and MinY 40 becomes local (5, 2).
                var bounds = this.RepresentedRegionBounds;
                var localPoint = new Point(
                    globalPoint.X - bounds.MinX.Value,
                    globalPoint.Y - bounds.MinY.Value);

                // The mask is indexed [y, x, channel] with only channel 0 read; local coordinates
                // must be zero or more on either axis, while the upper
                // limit is the mask size.
                return
                    localPoint.X >= 0
                    && localPoint.X < this.RepresentedRegionMask.GetLength(1)
                    && localPoint.Y >= 0
                    && localPoint.Y < this.RepresentedRegionMask.GetLength(0)
                    && this.RepresentedRegionMask[localPoint.Y, localPoint.X, 0] != 0;
            }
            else
            {
                // Points without a mask are treated as inside, so callers need not know whether
                // masks are in use.
                return true;
            }
        }

        /// <summary>
        /// The mask of the visible region's bounds: a pixel is set where the region includes it and
        /// this point's mask, placed at the given global bounds, covers it.
        /// </summary>
        public byte[,,] CreateRepresentedRegionMaskClippedByVisibleTiles(IImageRegion visibleRegion, Rectangle globalBounds)
        {
            var bounds = visibleRegion.Bounds;
            var mask = new byte[bounds.Height, bounds.Width, 1];
            foreach (var pixel in visibleRegion.IncludedPixels)
            {
                var local = new Point(pixel.X - globalBounds.X, pixel.Y - globalBounds.Y);
                if (this.RepresentedRegionMask == null
                    || (local.X >= 0 && local.X < this.RepresentedRegionMask.GetLength(1)
                        && local.Y >= 0 && local.Y < this.RepresentedRegionMask.GetLength(0)
                        && this.RepresentedRegionMask[local.Y, local.X, 0] != 0))
                {
                    mask[pixel.Y - bounds.Y, pixel.X - bounds.X, 0] = 255;
                }
            }
            return mask;
        }


        /// <inheritdoc />
        public override string ToString()
        {
            return $"Id: {this.Id}, TileId: {this.TileId}, Position: {Position}";
        }

        /// <summary>
        /// Actual storage of a rectangle.  Would be useful in other types of shapes since this has max/min values.
        /// This has to be part of this class to work properly with EF Code First, rectangle is not a type I can
        /// directly do relational mapping with.
        /// </summary>
        [ComplexType]
        public class Bounds
        {
            // Public because of ef
            public int? MinX { get; set; }
            public int? MaxX { get; set; }
            public int? MinY { get; set; }
            public int? MaxY { get; set; }

            /// <summary>
            /// Value type constructor that takes a rectangle.  This was the only way to make this work with ef.
            /// </summary>
            public Bounds(Rectangle region)
            {
                // Right and Bottom are exclusive in System.Drawing, so a rectangle at (10, 20) of
                // size 5 by 3 stores MinX 10, MaxX 15, MinY 20, MaxY 23.
                MinX = region.Left;
                MaxX = region.Right;
                MinY = region.Top;
                MaxY = region.Bottom;
            }

            /// <summary>
            /// Do not use this function except for EF.
            /// </summary>
            public Bounds()
            {
            }

            /// <summary>
            /// True if this rectangle has values for all of its coordinates
            /// </summary>
            public bool HasValues => MinX.HasValue && MaxX.HasValue && MinY.HasValue && MaxY.HasValue;

            /// <summary>
            /// Converts this object to a rectangle object (System.Drawing Rectangle object).
            /// </summary>
            /// <param name="bounds"></param>
            public static explicit operator Rectangle(Bounds bounds) =>
                new Rectangle(bounds.MinX.Value, bounds.MinY.Value, (bounds.MaxX - bounds.MinX).Value, (bounds.MaxY - bounds.MinY).Value);
        }
    }
}
