/*
 * Holds one mineral's identifier and its text fields: class, group, name and variety.
 */
using System;

namespace Welteren.BulkInsert
{
    public class Mineral
    {
        public Guid Id { get; set; }
        public string Class { get; set; }
        public string Group { get; set; }
        public string MineralName { get; set; }
        public string MineralVariety { get; set; }
    }
}
