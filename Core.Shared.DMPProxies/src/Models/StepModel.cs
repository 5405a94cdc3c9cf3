/*
 * Step entity that adds a status and a step type to the base entity fields.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class StepModel : EntityBaseModel
    {
        public Status Status { get; set; }

        public StepType Type { get; set; }
    }
}
