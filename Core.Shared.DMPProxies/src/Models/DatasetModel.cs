/*
 * Data carrier for a dataset: its grid and sample ids, status and archived flag.
 */
namespace Core.Shared.DMPProxies.Models
{
    public class DatasetModel : EntityBaseModel
    {
        public string GridId { get; set; }

        public string SampleId { get; set; }    

        public Status Status { get; set; }
        
        public bool Archived { get; set; }
    }
}
