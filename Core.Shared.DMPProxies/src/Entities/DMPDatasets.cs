/*
 * Gives access to datasets on the entity service. Listing happens only under a parent step, and
 * creating a dataset posts it together with that step id. CreateDatasetAsync posts a
 * DatasetWithParentModel filled from the caller's DatasetModel and reads the response back as a
 * DatasetModel. When the returned description differs from the one requested, it finds the
 * dataset's metadata entry named "description" and patches it. UpdateDatasetAsync is a plain PATCH
 * of the model to the dataset's own URL, and every request goes through the HTTP client and
 * endpoint URL kept by the base class.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;
    using Core.Shared.DMPProxies.Services;
    using Core.Shared.Utilities.Generics;
    using Newtonsoft.Json;

    public sealed class DMPDatasets : DMPEntityBase<DatasetModel>, IDMPDatasets
    {
        public DMPDatasets(IDMPHttpClient dmpHttpClient, string endpointUrl) 
            : base(dmpHttpClient, endpointUrl)
        {
        }

        protected override string FormatGetByParentUrl(string parentId)
        {
            // Datasets are listed per step, so the parent id goes out as stepId, e.g. parent "7"
            // gives EndpointUrl?stepId=7.
            return this.EndpointUrl + "?stepId=" + parentId;
        }

        public override Task<IEnumerable<DatasetModel>> GetAllAsync(string accessToken, TimeSpan timeout = default)
        {
            // Listing every dataset is refused; callers must use GetByParentAsync with a step id.
            throw new NotSupportedException($"Use {nameof(this.GetByParentAsync)}() instead");
        }

        public async Task<DatasetModel> CreateDatasetAsync(string accessToken, string stepId,
            DatasetModel dataset, TimeSpan timeout = default)
        {
            //
            // Record description via DatasetWithParentModel rather than the normal DatasetModel.
            // As the structure is not identical we Post DatasetWithParentModel but Deserialize the result as DatasetModel.
            // 

            var datasetWithParent = new DatasetWithParentModel();
            datasetWithParent.UpdateWith(dataset);
            // The step id is set on the posted model after the caller's fields have been copied
            // in, so the request carries both.
            datasetWithParent.StepId = stepId;

            var resultAsJson = await this.DMPHttpClient.Post<DatasetWithParentModel>(datasetWithParent, this.EndpointUrl,
                accessToken, timeout);
            // The response text is parsed as DatasetModel rather than the posted type, so only
            // fields that DatasetModel declares are kept.
            var newDataSetModel = JsonConvert.DeserializeObject<DatasetModel>(resultAsJson);

                // If the Aurora entity does not return the description we try to apply it via metadata
                if (!string.IsNullOrEmpty(dataset.Description) && newDataSetModel.Description != dataset.Description)
                {
                    // This runs only when a non-empty description was requested and the returned
                    // one differs; if no description entry is found, the model keeps the
                    // description the service returned.
                    if (await this.ApplyDescriptionViaMetadata(newDataSetModel.Id, dataset.Description, accessToken, timeout))
                    {
                        // The returned model gets the requested description only after the
                        // metadata PATCH has completed.
                        newDataSetModel.Description = dataset.Description;
                    }
                }

            return newDataSetModel;
        }
        
        public async Task UpdateDatasetAsync(string accessToken, DatasetModel dataset, TimeSpan timeout = default)
        {
            // The whole model is sent as a PATCH to EndpointUrl/{Id}, so dataset.Id must be set,
            // e.g. Id "42" targets EndpointUrl/42.
            await this.DMPHttpClient.Patch(dataset, $"{this.EndpointUrl}/{dataset.Id}", accessToken, timeout);
        }

        /// <summary>
        /// Returns true only when an entry named "description" was found and patched, and false
        /// when the lookup returns null or has no such entry.
        /// </summary>
        private async Task<bool> ApplyDescriptionViaMetadata(string datasetId, string description, 
            string accessToken, TimeSpan timeout)
        {
            var metadataUrl = EntitySettingsBuilder.GetMetadataUrlViaDatasetsUrl(this.EndpointUrl);
            // A datasets URL from which no metadata URL can be derived throws instead of returning
            // false, so the caller sees the configuration problem.
            if (string.IsNullOrEmpty(metadataUrl))
            {
                throw new InvalidOperationException($"Can not determine metadata Url based on: {this.EndpointUrl}");
            }

            // Metadata is looked up by the dataset id with EntityTypes.Activity as the entity
            // type, and the same type is used in the PATCH below.
            var queryString = $"{metadataUrl}?entityId={datasetId}&entityType={EntityTypes.Activity}";
            var resultAsJson = await this.DMPHttpClient.Get<MetadataModel[]>(queryString, accessToken, timeout);


            // The null-conditional covers a null response, and the name match is exact and
            // case-sensitive.
            var descriptionMetadata = resultAsJson?.FirstOrDefault(x => x.Name == "description");
            if (descriptionMetadata == null)
            {
                return false;
            }

            descriptionMetadata.Value = description;

            // int.Parse throws FormatException unless the id is a plain integer, e.g. "12" works
            // but "abc" does not.
            var patchMetadataModel = new PatchMetadataModel
            {
                EntityId = int.Parse(datasetId),
                EntityType = EntityTypes.Activity,
                Metadata = new[]
                {
                    descriptionMetadata
                }
            };

            // Only the changed entry is sent, not the whole metadata list.
            await this.DMPHttpClient.Patch(patchMetadataModel, metadataUrl, accessToken, timeout);

            return true;
        }
    }
}
