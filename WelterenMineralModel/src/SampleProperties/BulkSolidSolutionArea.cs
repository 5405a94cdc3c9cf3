using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.SolidSolutions;

namespace WelterenMineralModel.SampleProperties
{
    /// <summary>
    ///     A collection of solid solution names with the pixels to which a that solid solution
    ///     name contributes. Think:
    ///     [Olivine] = 34.09,
    ///     [Pyroxene] = 56.7, 
    ///     [Other] = 9.210101e-008.
    /// Where the Olivine makes up 34.09% of the pixels in the sample, Pyroxene was 56.7% and Other
    /// came up with 9.2e-008%
    /// </summary>
    public class BulkSolidSolutionArea : BulkAreaBase<SolidSolutionCompositionalRangeId>
    {
        public BulkSolidSolutionArea(IMineralDatabase mineralDatabase) : base(mineralDatabase)
        {
        }

    }
}
