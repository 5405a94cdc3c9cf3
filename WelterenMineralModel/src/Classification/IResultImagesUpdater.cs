using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
	/// <summary>
	/// Receives each classified point and the end of a classification.
	/// </summary>
	public interface IResultImagesUpdater
	{
		void UpdateSpatialData(IClassifiedPoint classification);

		void ClassificationFinished();
	}
}
