/*
 * Declares the creation of a result image builder for one measurement from its data, mineral
 * database, data source, destination database context and transaction, pixel size, processed
 * folder and progress display.
 */
using System.Data;
using System.Drawing;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;


namespace WelterenMineralModel
{
	public interface IResultImagesBuilderFactory
	{
		IResultImagesBuilder Create(IMeasurementData measurementData,
			IMineralDatabase mineralDatabase,
			IMeasurementDataSource measurementDataSource,
			IXRayDbContext destinationContext,
			IDbTransaction transaction,
			Size measurementSizePixels,
			string processedFolder,
			IProgressDisplay progressDisplay);
	}
}
