/*
 * Kinds of entity; Unknown comes first, so it is the zero default.
 */
namespace Core.Shared.DMPProxies.Models
{
    public enum EntityTypes
    {
        Unknown,
        Project,
        Experiment,
        Workflow,
        Step,
        Dataset,
        File,
        Note,
        Annotation,
        Sample,
        Grid,
        Thumbnail,
        Property,
        Activity
    }
}
