/*
 * Name and data type of a property's kind.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class PropertyType
    {
        public string Name { get; set; }

        public string DataType { get; set; }
    }
}
