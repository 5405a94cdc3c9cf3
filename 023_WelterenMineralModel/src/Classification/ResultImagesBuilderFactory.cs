using System.Data;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenMineralModel.Classification;

namespace WelterenMineralModel
{
	/// <summary>
	/// The result builder of a Maps measurement's classification: the measurement's BSE image is taken into the results,
	/// and the classified pixels are stored in the measurement database inside the classification's transaction (the
	/// result pyramids are rendered from them afterwards).
	/// </summary>
	public class ResultImagesBuilderFactory : IResultImagesBuilderFactory
	{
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
				new BseTextureResultImagesBuilder(processedFolder),
				new MapsClassifiedPixelStorer(destinationContext, measurementDataSource.TileSetId, transaction)
			});
		}
	}
}
