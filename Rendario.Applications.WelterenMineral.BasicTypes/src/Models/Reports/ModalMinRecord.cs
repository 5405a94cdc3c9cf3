/*
 * Report row giving the pixel area and greens area for one compositional range in one tile set,
 * linked to a grain and to a BSE histogram. The constructor draws the row id and copies the range
 * id out of the solid-solution range id. ModalValue is a separate immutable triple of pixel area,
 * greens area and weight.
 */
namespace Rendario.Applications.WelterenMineral.BasicTypes.Models.Reports
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    using Annotations;
    using Rendario.Applications.WelterenMineral.BasicTypes.Models.BseCalibration;
    using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;
    using Rendario.Applications.WelterenMineral.Utils.Databases;
    using Rendario.Applications.WelterenMineral.Report.Query.Common;

    public class ModalMinRecord : IModalMinRecord
    {
        public ModalMinRecord(
            Guid tilesetId,
            SolidSolutionCompositionalRangeId compositionalRangeId,
            double pixelArea,
            double greensArea,
            Grain grain)
        {
            // A new sequential id is drawn from DatabaseGuidFactory on each construction.
            Id = DatabaseGuidFactory.NextSequentialGuid();

            // Only the compositional range id is kept; the solid-solution name carried by
            // compositionalRangeId is not stored.
            CompositionalRangeId = compositionalRangeId.CompositionalRange.Id;
            PixelArea = pixelArea;
            GreensArea = greensArea;
            TileSetId = tilesetId;
            // A null grain throws NullReferenceException here. GrainId stays nullable for rows
            // loaded without a grain.
            GrainId = grain.Id;
        }

        /// <summary>
        /// For serialization and for generality
        /// </summary>
        protected ModalMinRecord()
        {
        }

        /// <summary>
        /// The key is the pair Id then CompositionalRangeId, in that column order.
        /// </summary>
        [Column("Id", Order = 0)]
        [Key]
        public virtual Guid Id { get; protected set; }

        [Key]
        [Column("CompositionalRangeId", Order = 1)]
        public virtual Guid CompositionalRangeId { get; protected set; }


        [ForeignKey(nameof(CompositionalRangeId))]
        public virtual CompositionalRange CompositionalRange { get; protected set; }

        public virtual double PixelArea { get; protected set; }

        public virtual double GreensArea { get; protected set; }

        public virtual Guid TileSetId { get; protected set; }

        /// <summary>
        /// BseHistogramId is not set by the constructor, so it stays Guid.Empty until assigned
        /// through its public setter.
        /// </summary>
        [ForeignKey("BseHistogramId")]
        public virtual Histogram BseHistogram { get; set; }

        /// <summary>
        /// The id for the related BSE histogram for this particular compositional range adn tileset
        /// </summary>
        public virtual Guid BseHistogramId { get; set; }

        [AllowedNull]
        public virtual Guid? GrainId { get; protected set; }

        [ForeignKey(nameof(GrainId))]
        [AllowedNull]
        public virtual Grain Grain { get; protected set; }

        public class ModalValue
        {
            public ModalValue(double pixelArea, double greensArea, double weight)
            {
                PixelArea = pixelArea;
                GreensArea = greensArea;
                Weight = weight;
            }

            /// <summary>
            /// Unwraps the typed area and weight values into plain doubles.
            /// </summary>
            public ModalValue(AreaMicronsSquared pixelArea, AreaMicronsSquared greensArea, WeightGrams weight)
                : this(pixelArea.Value, greensArea.Value, weight.Value)
            {
            }

            public double PixelArea { get; }
            public double GreensArea { get; }
            public double Weight { get; }
        }
    }
}
