/*
 * Maps an external id to a tile set id with the external id as the sole key, so each external id
 * points to one tile set while many external ids may share a tile set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    [Table("TileSetIdLookup")]
    public class TileSetIdLookup
    {
        [Key]
        public virtual Guid ExternalId { get; protected set; }
        public virtual Guid TileSet_Id { get; protected set; }

        [Obsolete]
        protected TileSetIdLookup()
        {
        }

        public TileSetIdLookup(Guid externalId, Guid measurementId)
        {
            ExternalId = externalId;
            // The measurementId argument is what is stored as TileSet_Id.
            TileSet_Id = measurementId;
        }
    }
}
