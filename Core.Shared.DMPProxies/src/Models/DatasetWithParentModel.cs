/*
 * Dataset model that also carries the id of its step.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class DatasetWithParentModel : DatasetModel
    {
        public string StepId { get; set; }
    }
}
