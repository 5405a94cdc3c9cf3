/*
 * Workflow entity that adds a workflow type to the base entity fields.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class WorkflowModel : EntityBaseModel
    {
        public WorkflowType Type { get; set; }
    }
}
