using Rendario.Applications.WelterenMineral.BasicTypes;

namespace WelterenMineralModel
{
	/// <summary>
	/// Tiles are addressed per layer by level, column and row.
	/// </summary>
	public interface IEmptyTileManager
	{
		void Clear();
        /// <summary>
        /// Determines whether the tile is all black.
        /// </summary>
        bool IsTileContentAllBlack(LayerToShow layer, int level, int column, int row);
    }
}
