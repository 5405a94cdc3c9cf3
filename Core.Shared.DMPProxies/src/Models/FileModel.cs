/*
 * File model that adds image type, storage id and location details.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class FileModel : EntityBaseModel
    {
        public string ImageType { get; set; }

        public string StorageId { get; set; }

        public string Location { get; set; }

        public string LocationName { get; set; }
    }
}
