/*
 * Builds a simulated, in-memory entity graph from a seed and exposes it through the IDMPEntities
 * interfaces. Thumbnails are generated first so that datasets can refer to them. One parent chain
 * is built, each level passed to the next through WithParent: project, experiment, workflow, step,
 * dataset, file. Samples and grids form a second chain with no link to the first. Each generated
 * list is then wrapped in the matching offline provider, which the properties expose. The
 * properties provider is created without any generated data.
 */
using System;
using System.Collections.Generic;
using Core.Shared.DMPProxies.Helpers;
using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using Core.Shared.DMPProxies.OfflineEntities;
using Core.Shared.Utilities.Resources;
using Core.Shared.Utilities.FileAndDisk;

namespace Core.Shared.DMPProxies.Simulation
{
    /// <summary>
    /// Simulated DMP Entities provider
    /// </summary>
    public sealed class SimulatedDMPEntities : IDMPEntities
    {
        #region Constructor

        /// <summary>
        /// The same seed goes to every Build call, each paired with a different label, so one seed
        /// value gives one repeatable set of entities. The default seed is 100.
        /// </summary>
        public SimulatedDMPEntities(int seed = 100)
        {
            var builder = EntityBuilder.Instance;
            // The lambda below captures this counter and advances it once per thumbnail, so
            // thumbnail images cycle through DatasetThumbnails. With 5 images the counter runs
            // 0,1,2,3,4 and then (4 + 1) % 5 = 0, so the sixth thumbnail reuses the first image.
            var thumbnailIndex = 0;
            var thumbnails = builder
                             .Seed(seed, "thumbnail").Build<ThumbnailModel>((args) =>
                                                                           {
                                                                               args.Item1.FileFormat = FileFormat.Jpg;
                                                                               args.Item1.Bytes = DatasetThumbnails[thumbnailIndex];
                                                                               thumbnailIndex = (thumbnailIndex + 1) % DatasetThumbnails.Count;
                                                                           });

            var projects = builder.Seed(seed, "Project").Build<ProjectModel>();
            var experiments = builder.Seed(seed, "Experiment").WithParent(projects).Build<ExperimentModel>();
            // The workflow type comes from the item's index (args.Item2) modulo the number of
            // WorkflowType values. With N values, item 4 gets value 4 % N, so all types keep
            // repeating across the list.
            var workflows = builder.Seed(seed, "Workflow").WithParent(experiments).Build<WorkflowModel>((args) => args.Item1.Type = (WorkflowType) (args.Item2 % Enum.GetValues(typeof(WorkflowType)).Length));
            var steps = builder.Seed(seed, "Step").WithParent(workflows).Build<StepModel>((args) =>
                                                                                          {
                                                                                              // Type and Status both come from the same index, but
                                                                                              // each uses its own enum's length, so the two cycles
                                                                                              // only line up when the two enums have the same
                                                                                              // number of values.
                                                                                              args.Item1.Type = (StepType) (args.Item2 % Enum.GetValues(typeof(StepType)).Length);
                                                                                              args.Item1.Status = (Status) (args.Item2 % Enum.GetValues(typeof(Status)).Length);
                                                                                          });
            var datasets = builder.Seed(seed, "Dataset").WithParent(steps).Build<DatasetModel>((args) =>
                                                                                               {
                                                                                                   // Dataset i is given the Id of thumbnail i. This
                                                                                                   // depends on thumbnails being built before datasets.
                                                                                                   args.Item1.Thumbnail = thumbnails[args.Item2].Id;
                                                                                                   args.Item1.Status = (Status) (args.Item2 % Enum.GetValues(typeof(Status)).Length);
                                                                                               });
            // A single counter shared by every file in the graph, so names run File0.mrc,
            // File1.mrc and so on across all datasets rather than restarting for each dataset. The
            // post-increment means the first name uses 0.
            var fileIndex = 0;
            var files = builder.Seed(seed, "File").WithParent(datasets).Build<FileModel>((args) =>
                                                                                         {
                                                                                             args.Item1.ImageType = "mrc";
                                                                                             // Every simulated file points at the same offload
                                                                                             // location taken from SimulationBehavior.
                                                                                             args.Item1.Location = SimulationBehavior.OffloadDataLocation;
                                                                                             args.Item1.LocationName = string.Format("File{0}.mrc", fileIndex++);
                                                                                         });

            // Samples are seeded without WithParent, so they and their grids stand apart from the
            // project chain.
            var samples = builder.Seed(seed, "Sample").Build<SampleModel>();
            var grids = builder.Seed(seed, "Grid").WithParent(samples).Build<GridModel>();
            Projects = new OfflineDMPProjects(projects);
            Experiments = new OfflineDMPExperiments(experiments);
            Workflows = new OfflineDMPWorkflows(workflows);
            Steps = new OfflineDMPSteps(steps);
            Datasets = new OfflineDMPDatasets(datasets);
            Files = new OfflineDMPFiles(files);
            Samples = new OfflineDMPSamples(samples);
            Grids = new OfflineDMPGrids(grids);
            Thumbnails = new OfflineDMPThumbnails(thumbnails);
            // Unlike the other providers, this one is created without generated entities.
            Properties = new OfflineDMPProperties();
        }

        /// <summary>
        /// A static list loaded from resources embedded in this assembly under the given namespace.
        /// It is initialized before any constructor runs, and its Count (5) is the modulus for the
        /// thumbnail cycle above.
        /// </summary>
        private static List<byte[]> DatasetThumbnails { get; } = new List<byte[]>()
                                                                 {
                                                                     ResourceLoader.Load("Dataset1.jpg", typeof(SimulatedDMPEntities).Assembly, "Core.Shared.DMPProxies.Resources"),
                                                                     ResourceLoader.Load("Dataset2.jpg", typeof(SimulatedDMPEntities).Assembly, "Core.Shared.DMPProxies.Resources"),
                                                                     ResourceLoader.Load("Dataset3.jpg", typeof(SimulatedDMPEntities).Assembly, "Core.Shared.DMPProxies.Resources"),
                                                                     ResourceLoader.Load("Dataset4.jpg", typeof(SimulatedDMPEntities).Assembly, "Core.Shared.DMPProxies.Resources"),
                                                                     ResourceLoader.Load("Dataset5.jpg", typeof(SimulatedDMPEntities).Assembly, "Core.Shared.DMPProxies.Resources")
                                                                 };

        #endregion

        #region Properties

        /// <summary>
        /// Gets the projects interface.
        /// </summary>
        /// <value>
        /// The projects.
        /// </value>
        public IDMPProjects Projects { get; }

        /// <summary>
        /// Gets the experiments interface.
        /// </summary>
        /// <value>
        /// The experiments.
        /// </value>
        public IDMPExperiments Experiments { get; }

        /// <summary>
        /// Gets the workflows interface.
        /// </summary>
        /// <value>
        /// The workflows.
        /// </value>
        public IDMPWorkflows Workflows { get; }

        /// <summary>
        /// Gets the steps interface.
        /// </summary>
        /// <value>
        /// The steps.
        /// </value>
        public IDMPSteps Steps { get; }

        /// <summary>
        /// Gets the datasets interface.
        /// </summary>
        /// <value>
        /// The datasets.
        /// </value>
        public IDMPDatasets Datasets { get; }

        /// <summary>
        /// Gets the properties interface.
        /// </summary>
        /// <value>
        /// The properties.
        /// </value>
        public IDMPProperties Properties { get; }

        /// <summary>
        /// Gets the grids interface.
        /// </summary>
        /// <value>
        /// The grids.
        /// </value>
        public IDMPGrids Grids { get; }

        /// <summary>
        /// Gets the samples interface.
        /// </summary>
        /// <value>
        /// The samples.
        /// </value>
        public IDMPSamples Samples { get; }

        /// <summary>
        /// Gets the files interface.
        /// </summary>
        /// <value>
        /// The files.
        /// </value>
        public IDMPFiles Files { get; }

        /// <summary>
        /// Gets the thumbnails interface.
        /// </summary>
        /// <value>
        /// The thumbnails.
        /// </value>
        public IDMPThumbnails Thumbnails { get; }

        #endregion
    }
}
