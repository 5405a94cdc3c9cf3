/*
 * Request body for a metadata PATCH: the target entity's numeric id and type, plus the entries to
 * change.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class PatchMetadataModel
    {
        public int EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        public MetadataModel[] Metadata { get; set; }
    }
}
