using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// These are replacing the column on the tilesetcatalog that "Stage positions: TopLeft= [179.60061046e-6,-909.28695990e-6,2.99202e-3,0,0]; TopRight = [921.23061046e-6,-924.19695990e-6,2.99202e-3,0,0]; BottomLeft = [229.98061046e-6,-350.85695990e-6,2.99202e-3,0,0]; BottomRight = [1.00007061046e-3,-337.41695990e-6,2.99202e-3,0,0]
    /// </summary>
    [Table("StagePositions")]
    public class StagePosition
    {
        /// <summary>
        /// Warning, parameterless constructor is only used during nhiberate mapping, use the main constructor for normal code.  Nhibernate does not use the constructor, but RavenDb does :|.  Its easiest to just propagate the change here.
        /// </summary>
        [Obsolete]
        protected StagePosition()
        {
        }

        /// <summary>
        /// Each coordinate is stored as nullable so rows mapped without a value can hold null,
        /// while Create always fills all five.
        /// </summary>
        public static StagePosition Create(Guid tileSetId, CornerPosition cornerPosition, double x, double y, double z, double r, double t)
        {
            var sp = new StagePosition();
            sp.Id = DatabaseGuidFactory.NextSequentialGuid();
            sp.TileSetId = tileSetId;
            
            sp.CornerStagePosition = cornerPosition;
            sp.X = (double?)x;
            sp.Y = (double?)y;
            sp.Z = (double?)z;
            sp.R = (double?)r;
            sp.T = (double?)t;
            return sp;
        }

        [NotMapped]
        public CornerPosition CornerStagePosition
        {
            get
            {
                CornerPosition val;
                // The corner is kept as text and parsed ignoring case; a null or unknown name
                // reads back as Unknown instead of throwing.
                if (CornerStagePositionStore != null && Enum.TryParse(CornerStagePositionStore, true, out val))
                    return val;
                else
                    return CornerPosition.Unknown;
            }
            // Stored by enum name, so renaming a member makes saved rows read back as Unknown;
            // reordering members does not matter.
            set { CornerStagePositionStore = value.ToString(); }
        }

        [Column("CornerStagePosition")]
        public virtual string CornerStagePositionStore { get; protected set; }
        public virtual Guid Id { get; protected set; }
        public virtual Guid TileSetId { get; protected set; }
        public virtual double? X { get; protected set; }
        public virtual double? Y { get; protected set; }
        public virtual double? Z { get; protected set; }
        public virtual double? R { get; protected set; }
        public virtual double? T { get; protected set; }

        /// <summary>
        /// Unknown is also what a missing or unreadable stored value becomes.
        /// </summary>
        public enum CornerPosition
        {
            None,
            Left_top,
            Right_top,
            Right_bottom,
            Left_bottom,
            Unknown
        }
    }
}
