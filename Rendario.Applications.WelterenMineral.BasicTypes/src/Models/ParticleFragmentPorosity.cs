namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    /// The porosity found in one particle fragment: the fragment and a mask of its porous pixels,
    /// relative to the fragment's global bounds.
    /// </summary>
    public class ParticleFragmentPorosity
    {
        public ParticleFragmentPorosity(ParticleFragment fragment, byte[,,] mask)
        {
            Fragment = fragment;
            Mask = new PorosityMask(mask);
        }

        public ParticleFragment Fragment { get; }

        /// <summary>
        /// The porosity in the order the database keeps it: by fragment id, as SQLite orders GUIDs.
        /// </summary>
        public static System.Collections.Generic.List<ParticleFragmentPorosity> SortIntoDatabaseOrder(System.Collections.Generic.IEnumerable<ParticleFragmentPorosity> porosity)
        {
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(porosity, p => p.Fragment.Id, Database.BulkInsert.SqliteGuidComparer.Instance));
        }

        public PorosityMask Mask { get; }

        public class PorosityMask
        {
            public PorosityMask(byte[,,] representedRegionMask)
            {
                RepresentedRegionMask = representedRegionMask;
            }

            public byte[,,] RepresentedRegionMask { get; }
        }
    }
}
