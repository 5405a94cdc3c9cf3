/*
 * Project entity with no fields beyond those of EntityBaseModel.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class ProjectModel : EntityBaseModel
    {
    }
}
