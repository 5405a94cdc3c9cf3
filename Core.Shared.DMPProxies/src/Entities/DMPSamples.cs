/*
 * Sample proxy in which the full list and lookups by id go through the base GET calls. The child
 * query throws because a sample has no parent.
 */
namespace Core.Shared.DMPProxies.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Core.Shared.DMPProxies.Interfaces;
    using Core.Shared.DMPProxies.Models;

    public sealed class DMPSamples : DMPEntityBase<SampleModel>, IDMPSamples
    {
        public DMPSamples(IDMPHttpClient dmpHttpClient, string endpointUrl)
            : base(dmpHttpClient, endpointUrl)
        {
        }

        public override Task<IEnumerable<SampleModel>> GetByParentAsync(string accessToken, string parentId, TimeSpan timeout = default)
        {
            // Throws before any request is made, whatever parentId is given.
            throw new NotSupportedException("A sample does not have a parent.");
        }
    }
}
