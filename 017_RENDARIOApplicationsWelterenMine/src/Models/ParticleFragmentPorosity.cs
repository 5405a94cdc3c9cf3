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
