using Core.Shared.DMPProxies.Interfaces;
using Core.Shared.DMPProxies.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Shared.DMPProxies.OfflineEntities
{
    public sealed class OfflineDMPDatasets : OfflineDMPEntities<DatasetModel>, IDMPDatasets, IDMPDatasetsAdvanced
    {
        /// <summary>
        /// When true, CreateDatasetAsync leaves Description unset (null) instead of copying it from
        /// the input.
        /// </summary>
        public bool SimulateAthenaDescriptionBehavior { get; set; }


        public OfflineDMPDatasets(IEnumerable<DatasetModel> entities) : base(entities)
        {
        }

        public Task<DatasetModel> CreateDatasetAsync(string accessToken, string stepId, DatasetModel dataset, TimeSpan timeout = default)
        {
            var utcDateTimeNow = DateTime.UtcNow;

            // Id is the list size plus one, as a string; with three entities present, the new id
            // is "4". The access token is stored as CreatorName, and both dates get the same UTC
            // instant.
            var newDatasetModel = new DatasetModel
            {
                ParentId = stepId,
                Id = $"{Entities.Count + 1}",
                Name = dataset.Name,
                CreatorName = accessToken,
                GridId = dataset.GridId,
                SampleId = dataset.SampleId,
                CreationDate = utcDateTimeNow,
                UpdateDate = utcDateTimeNow
            };

            if (!SimulateAthenaDescriptionBehavior)
            {
                newDatasetModel.Description = dataset.Description;
            }

            // Adding to the shared list makes the dataset visible to GetAsync, GetAllAsync and
            // GetByParentAsync under ParentId = stepId.
            Entities.Add(newDatasetModel);

            return Task.FromResult(newDatasetModel);
        }

        public Task UpdateDatasetAsync(string accessToken, DatasetModel dataset, TimeSpan timeout = default)
        {
            // An unknown id is ignored and the call completes without error.
            var entity = Entities.FirstOrDefault(x => x.Id == dataset.Id);

            if (entity == null)
            {
                return Task.CompletedTask;
            }

            // Only GridId, SampleId and UpdateDate change; name, description and status keep their
            // stored values.
            entity.GridId = dataset.GridId;
            entity.SampleId = dataset.SampleId;
            entity.UpdateDate = DateTime.UtcNow;

            return Task.CompletedTask;
        }
    }
}
