/*
 * Thumbnail entity that adds the detected file format and the raw downloaded bytes.
 */
namespace Core.Shared.DMPProxies.Models
{
    using Core.Shared.Utilities.FileAndDisk;

    public class ThumbnailModel : EntityBaseModel
    {
        public FileFormat FileFormat { get; set; }
        public byte[] Bytes { get; set; }
    }
}
