/*
 * Gathers one proxy per entity kind, from projects to thumbnails, so callers reach every entity
 * service through a single object.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    public interface IDMPEntities
    {
        IDMPProjects Projects  { get;  }
        IDMPExperiments Experiments { get; }
        IDMPWorkflows Workflows  { get; }
        IDMPSteps Steps { get; }
        IDMPDatasets Datasets { get; }
        IDMPFiles Files { get; }
        IDMPProperties Properties { get; }
        IDMPSamples Samples { get; }
        IDMPGrids Grids { get; }
        IDMPThumbnails Thumbnails { get; }

    }
}
