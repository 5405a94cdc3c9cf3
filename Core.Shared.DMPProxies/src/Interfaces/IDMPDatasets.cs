/*
 * Dataset proxy contract that adds creating a dataset under a parent and updating an existing one
 * to the shared entity queries and the version check.
 */
namespace Core.Shared.DMPProxies.Interfaces
{
    using System;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Models;

    public interface IDMPDatasets : IDMPEntity<DatasetModel>, IDMPVersion
    {
        Task<DatasetModel> CreateDatasetAsync(string accessToken, string parentId, DatasetModel dataset, TimeSpan timeout = default);

        Task UpdateDatasetAsync(string accessToken, DatasetModel dataset, TimeSpan timeout = default);
    }
}
