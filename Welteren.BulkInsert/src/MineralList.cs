/*
 * Groups minerals under one identifier; LoadMineralList and InsertMineralList exchange it.
 */
using System;

namespace Welteren.BulkInsert
{
    public class MineralList
    {
        public Guid Id { get; set; }
        public Mineral[]  Minerals { get; set; }
    }
}
