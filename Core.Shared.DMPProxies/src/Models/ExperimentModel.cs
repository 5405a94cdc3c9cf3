/*
 * Experiment model with no fields beyond the shared base ones.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class ExperimentModel : EntityBaseModel
    {
    }
}
