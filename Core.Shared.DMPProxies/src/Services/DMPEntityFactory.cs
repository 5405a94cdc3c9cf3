/*
 * Builds online entity service objects on request. The constructor checks its two arguments and
 * builds a map from each concrete service type to a delegate. Each delegate creates that service
 * with the shared HTTP client and the matching URL from the settings. GetEntity looks up the
 * requested type and calls its delegate.
 */
using Core.Shared.DMPProxies.Entities;
using Core.Shared.DMPProxies.Interfaces;
using System;
using System.Collections.Generic;

namespace Core.Shared.DMPProxies.Services
{
    public sealed class DMPEntityFactory : IDMPEntityFactory
    {
        /// <summary>
        /// Holds delegates, not instances, so each GetEntity call constructs a new service object.
        /// </summary>
        private readonly IDictionary<Type, Func<object>> _entityDictionary;

        public DMPEntityFactory(IDMPHttpClient dmpHttpClient, EntitySettings settings)
        {
            if (dmpHttpClient == null)
            {
                throw new ArgumentNullException(nameof(dmpHttpClient));
            }

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }    

            // The lambdas capture settings by reference and read the URL when they are invoked, so
            // later changes to the settable URL properties reach services created after the
            // change.
            _entityDictionary = CreateDictionary(dmpHttpClient, settings);
        }

        public T GetEntity<T>() where T : class
        {
            // The key must be the exact concrete type, such as DMPProjects; an interface or any
            // unlisted type throws IndexOutOfRangeException.
            if (!_entityDictionary.ContainsKey(typeof(T)))
            {
                throw new IndexOutOfRangeException();
            }

            // The delegate returns object; the dynamic conversion casts it to T at run time and
            // throws if the types do not match.
            return (T)(dynamic)_entityDictionary[typeof(T)]();
        }

        private static IDictionary<Type, Func<object>> CreateDictionary(IDMPHttpClient httpClient, EntitySettings settings) =>
           new Dictionary<Type, Func<object>>
           {
               [typeof(DMPProjects)] = () => new DMPProjects(httpClient, settings.ProjectsUrl),
               [typeof(DMPExperiments)] = () => new DMPExperiments(httpClient, settings.ExperimentsUrl),
               [typeof(DMPWorkflows)] = () => new DMPWorkflows(httpClient, settings.WorkflowsUrl),
               [typeof(DMPSteps)] = () => new DMPSteps(httpClient, settings.StepsUrl),
               [typeof(DMPDatasets)] = () => new DMPDatasets(httpClient, settings.DatasetsUrl),
               [typeof(DMPFiles)] = () => new DMPFiles(httpClient, settings.FilesUrl),
               [typeof(DMPProperties)] = () => new DMPProperties(httpClient, settings.PropertiesUrl),
               [typeof(DMPGrids)] = () => new DMPGrids(httpClient, settings.GridsUrl),
               [typeof(DMPSamples)] = () => new DMPSamples(httpClient, settings.SamplesUrl),
               [typeof(DMPThumbnails)] = () => new DMPThumbnails(httpClient, settings.ThumbnailsUrl),
            }; 
    }
}
