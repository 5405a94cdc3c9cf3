using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// The work a measurement's next classification must redo, requested for a tile set (table RequestedReclassifyActions).
    /// A classification reads them from its tile set and clears them when it completes.
    /// </summary>
    [Table("RequestedReclassifyActions")]
    public class ReclassifyActions
    {
        public enum ReclassifyAction
        {
            InvalidatePreviousResults,
            ParticleSplittingConfiguration,
            GeneratePorosityPyramid,
            PorosityAndRoiPreviewFragments,
            ClearPreviousPorosityPyramid
        }

        public ReclassifyActions(Guid tileSetId, ReclassifyAction action, string parameter)
        {
            TileSetId = tileSetId;
            Action = action;
            Parameter = parameter;
        }

        protected ReclassifyActions()
        {
        }

        [Key, Column(Order = 0)]
        public virtual Guid TileSetId { get; protected set; }

        [Key, Column(Order = 1)]
        public virtual ReclassifyAction Action { get; protected set; }

        public virtual string Parameter { get; protected set; }
    }
}
