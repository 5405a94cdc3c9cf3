/*
 * Request body that wraps the list of properties sent in one POST.
 */
namespace Core.Shared.DMPProxies.Models
{
    using System.Collections.Generic;

    public class PropertiesModel
    {
        public List<PropertyModel> Properties { get; set; }
    }
}
