/*
 * Fluent builder for EntitySettings. Each With method stores one URL and returns the same builder
 * for chaining. Build passes the stored values to the EntitySettings constructor, with null for
 * any URL that was never set. A static Build derives every URL from two base URLs, and a helper
 * maps a datasets URL to a metadata URL.
 */
using static System.String;

namespace Core.Shared.DMPProxies.Services
{
    public sealed class EntitySettingsBuilder
    {
        private string ProjectsUrl { get; set; }

        private string ExperimentsUrl { get; set; }

        private string WorkflowsUrl { get; set; }

        private string StepsUrl { get; set; }

        private string DatasetUrl { get; set; }

        private string FileUrl { get; set; }

        private string PropertyUrl { get; set;  }

        private string GridUrl { get; set; }

        private string SampleUrl { get; set; }

        private string ThumbnailsUrl { get; set; }

        /// <summary>
        /// Calling a With method again overwrites the earlier value.
        /// </summary>
        public EntitySettingsBuilder WithProjectsUrl(string projectsUrl)
        {
            ProjectsUrl = projectsUrl;
            return this;
        }

        public EntitySettingsBuilder WithExperimentsUrl(string experimentsUrl)
        {
            ExperimentsUrl = experimentsUrl;
            return this;
        }

        public EntitySettingsBuilder WithWorkflowsUrl(string workflowsUrl)
        {
            WorkflowsUrl = workflowsUrl;
            return this;
        }

        public EntitySettingsBuilder WithStepsUrl(string stepsUrl)
        {
            StepsUrl = stepsUrl;
            return this;
        }

        public EntitySettingsBuilder WithDatasetUrl(string dataset)
        {
            DatasetUrl = dataset;
            return this;
        }

        public EntitySettingsBuilder WithFileUrl(string file)
        {
            FileUrl = file;
            return this;
        }

        public EntitySettingsBuilder WithPropertyUrl(string property)
        {
            PropertyUrl = property;
            return this;
        }

        public EntitySettingsBuilder WithGridsUrl(string gridsUrl)
        {
            GridUrl = gridsUrl;
            return this;
        }

        public EntitySettingsBuilder WithSamplesUrl(string samplesUrl)
        {
            SampleUrl = samplesUrl;
            return this;
        }

        public EntitySettingsBuilder WithThumbnailsUrl(string thumbnailsUrl)
        {
            ThumbnailsUrl = thumbnailsUrl;
            return this;
        }

        /// <summary>
        /// The arguments follow the constructor order (dataset, grid, file, property), not the
        /// order the With methods are declared in.
        /// </summary>
        public EntitySettings Build() =>
            new(ProjectsUrl,
                ExperimentsUrl,
                WorkflowsUrl,
                StepsUrl,
                DatasetUrl,
                GridUrl,
                FileUrl,
                PropertyUrl,
                SampleUrl,
                ThumbnailsUrl);

        /// <summary>
        /// Appends fixed paths to the bases: entityBaseURL "base" gives "base/api/projects", and so
        /// on. Thumbnails use storageBaseURL + "/files" instead. No separator is added, so a
        /// trailing slash on a base yields a double slash.
        /// </summary>
        public static EntitySettings Build(string entityBaseURL, string storageBaseURL) =>
            new EntitySettingsBuilder()
                .WithProjectsUrl(entityBaseURL + "/api/projects")
                .WithExperimentsUrl(entityBaseURL + "/api/experiments")
                .WithWorkflowsUrl(entityBaseURL + "/api/workflows")
                .WithStepsUrl(entityBaseURL + "/api/steps")
                .WithPropertyUrl(entityBaseURL + "/api/properties") 
                .WithFileUrl(entityBaseURL + "/api/files")
                .WithDatasetUrl(entityBaseURL + "/api/datasets")
                .WithGridsUrl(entityBaseURL + "/api/grids")
                .WithSamplesUrl(entityBaseURL + "/api/samples")
                .WithThumbnailsUrl(storageBaseURL + "/files")
                .Build();

        /// <summary>
        /// A builder can be assigned where EntitySettings is expected; each conversion calls Build
        /// and creates a new settings object.
        /// </summary>
        public static implicit operator EntitySettings(EntitySettingsBuilder instance) => instance.Build();

        /// <summary>
        /// Input ending in "api/entity/api/datasets", such as "host/api/entity/api/datasets", gives
        /// "host/api/metadata/metadata". Null, empty or any other ending gives an empty string.
        /// Replace changes every occurrence of the segment, not only the trailing one.
        /// </summary>
        public static string GetMetadataUrlViaDatasetsUrl(string datasetsUrl) =>
            IsNullOrEmpty(datasetsUrl) || !datasetsUrl.EndsWith("api/entity/api/datasets")
                ? Empty
                : datasetsUrl.Replace("api/entity/api/datasets", "api/metadata/metadata");
    }
}
