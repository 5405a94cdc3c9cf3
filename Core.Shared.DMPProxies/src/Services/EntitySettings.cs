/*
 * Immutable-by-construction set of endpoint URLs, one for each entity service. The first four have
 * getters only; the rest can be changed after construction.
 */
namespace Core.Shared.DMPProxies.Services
{
    public sealed class EntitySettings
    {
        public string ProjectsUrl { get; }

        public string ExperimentsUrl { get; }

        public string WorkflowsUrl { get; }

        public string StepsUrl { get; }

        public string DatasetsUrl { get; set; }

        public string GridsUrl { get; set; }

        public string FilesUrl { get; set; }    

        public string PropertiesUrl { get; set; }

        public string SamplesUrl { get; set; }

        public string ThumbnailsUrl { get; set; }

        /// <summary>
        /// The parameter order is datasets, grids, files, properties, samples, thumbnails;
        /// positional callers such as the builder must follow it.
        /// </summary>
        public EntitySettings(
            string projectsUrl,
            string experimentsUrl,
            string workflowsUrl,
            string stepsUrl,
            string datasetsUrl,
            string gridsUrl,
            string filesUrl,
            string propertiesUrl,
            string samplesUrl,
            string thumbnailsUrl)
        {
            ProjectsUrl = projectsUrl;
            ExperimentsUrl = experimentsUrl;
            WorkflowsUrl = workflowsUrl;
            StepsUrl = stepsUrl;
            DatasetsUrl = datasetsUrl;
            GridsUrl = gridsUrl;
            FilesUrl = filesUrl;
            PropertiesUrl = propertiesUrl;
            SamplesUrl = samplesUrl;
            ThumbnailsUrl = thumbnailsUrl;
        }
    }
}
