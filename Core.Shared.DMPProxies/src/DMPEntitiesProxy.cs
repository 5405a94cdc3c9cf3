/*
 * Groups the typed DMP entity accessors behind one object. The constructor asks the injected
 * factory once for each entity type and stores each result in a get-only property. Every later
 * access returns that same stored instance, and no property changes after construction.
 */
using Core.Shared.DMPProxies.Entities;
using Core.Shared.DMPProxies.Interfaces;

namespace Core.Shared.DMPProxies
{
    public sealed class DMPEntitiesProxy : IDMPEntities
    {
        public IDMPProjects Projects { get; }
        public IDMPExperiments Experiments { get; }
        public IDMPWorkflows Workflows { get; }
        public IDMPSteps Steps { get; }
        public IDMPDatasets Datasets { get; }
        public IDMPFiles Files { get; }
        public IDMPProperties Properties { get; }
        public IDMPGrids Grids { get; }
        public IDMPSamples Samples { get; }
        public IDMPThumbnails Thumbnails { get; }

        /// <summary>
        /// The properties are filled in declaration order. A null factory throws
        /// NullReferenceException on the first call, so the object is never created half-filled.
        /// </summary>
        public DMPEntitiesProxy(IDMPEntityFactory factory)
        {
            Projects = factory.GetEntity<DMPProjects>();
            Experiments = factory.GetEntity<DMPExperiments>();
            Workflows = factory.GetEntity<DMPWorkflows>();
            Steps = factory.GetEntity<DMPSteps>();
            Datasets = factory.GetEntity<DMPDatasets>();
            Files = factory.GetEntity<DMPFiles>();
            Properties = factory.GetEntity<DMPProperties>();
            Grids = factory.GetEntity<DMPGrids>();
            Samples = factory.GetEntity<DMPSamples>();
            Thumbnails = factory.GetEntity<DMPThumbnails>();
        }
    }
}
