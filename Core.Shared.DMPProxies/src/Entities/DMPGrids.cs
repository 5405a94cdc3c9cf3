/*
 * Grid proxy that keeps every base lookup and only changes the child query so the parent id is
 * sent as sampleId, e.g. EndpointUrl?sampleId=4.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public sealed class DMPGrids : DMPEntityBase<GridModel>, IDMPGrids
    {
        public DMPGrids(IDMPHttpClient dmpHttpClient, string endpointUrl)
            : base(dmpHttpClient, endpointUrl)
        {
        }

        protected override string FormatGetByParentUrl(string parentId)
        {
            return this.EndpointUrl + "?sampleId=" + parentId;
        }
    }
}
