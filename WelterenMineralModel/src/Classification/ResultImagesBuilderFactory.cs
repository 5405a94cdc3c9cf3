using System.Data;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenMineralModel.Classification;
using WelterenMineralModel.Classification.Pyramids.Renderers;

namespace WelterenMineralModel
{
	/// <summary>
	/// The result builder of a Maps measurement's classification: the measurement's BSE image is taken into the results,
	/// the element images are written, and the classified pixels are stored in the measurement database inside the
	/// classification's transaction (the result pyramids are rendered from them afterwards).
	/// </summary>
	public class ResultImagesBuilderFactory : IResultImagesBuilderFactory
	{
		private readonly IRenderSinkFactory _renderSinkFactory;

		public ResultImagesBuilderFactory(IRenderSinkFactory renderSinkFactory)
		{
			_renderSinkFactory = renderSinkFactory;
		}

		public IResultImagesBuilder Create(IMeasurementData measurementData,
			IMineralDatabase mineralDatabase,
			IMeasurementDataSource measurementDataSource,
			IXRayDbContext destinationContext,
			IDbTransaction transaction,
			Size measurementSizePixels,
			string processedFolder,
			IProgressDisplay progressDisplay)
		{
			return new ResultImagesBuilderComposite(new IResultImagesUpdater[]
			{
				new BseTextureResultImagesBuilder(processedFolder, _renderSinkFactory.Create(processedFolder), measurementSizePixels),
				new MapsClassifiedPixelStorer(destinationContext, measurementDataSource.TileSetId, transaction)
			});
		}
	}
}
