/*
 * Creates a RawPyramidAccess for each pyramid description it receives, all sharing the one tile
 * provider given to this factory.
 */
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification.Pyramids.RawAccess
{
    public class RawPyramidAccessFactory : IRawPyramidAccessFactory
    {
        readonly IRawPyramidTileProvider _tileProvider;

        public RawPyramidAccessFactory(IRawPyramidTileProvider tileProvider)
        {
            _tileProvider = tileProvider;
        }
        public IRawPyramidAccess Create(IPyramidInfo pyramidInfo)
        {
            return new RawPyramidAccess(pyramidInfo, _tileProvider);
        }
    }
}
