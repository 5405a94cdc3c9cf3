/*
 * Fields shared by every entity model: parent and own id, name, description, creator, thumbnail,
 * and creation and update times.
 */
using System;

namespace Core.Shared.DMPProxies.Models
{
    public class EntityBaseModel
    {
        public string ParentId { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DateTime CreationDate { get; set; }

        public string CreatorName { get; set; }

        public DateTime UpdateDate { get; set; }

        public string Thumbnail { get; set; }
    }
}
