/*
 * One named and typed metadata entry of an entity; its value is held as a string whatever DataType
 * says.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class MetadataModel
    {
        public int Id { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public string Value { get; set; }
    }
}
