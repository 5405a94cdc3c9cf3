/*
 * Declares the steps of building an analysis's result images: locking, blanking, element updates,
 * unlocking, saving, copying files that already exist, and the BSE histogram.
 * BseTextureResultImagesBuilder implements it and only writes element pyramids and copies the BSE
 * pyramid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel
{
	/// <summary>
	/// Builds the result images (pyramids) of an analysis from the classified points and element values.
	/// </summary>
	public interface IResultImagesBuilder : IResultImagesUpdater, IDisposable
	{
		void UnlockElementImagesAfterUpdatesComplete();

		void BlankImages();

		void LockImagesToPrepareForUpdates();

		void UpdateElementData(IImageRegion imageRegion, IEnumerable<ElementConcentration> elementValues);

		void UnlockImagesAfterUpdatesComplete();

		void SaveAndClose(ManualResetEvent cancel);

		void CopyExistingFiles(string dataFolder, string measurementId, Action<double> progressUpdate);

		bool NeedToGeneratePreProcessedFiles { get; }

		Task<Histogram> StartGeneratingBseHistogram();

		/// <summary>
		/// BseTextureResultImagesBuilder always returns false with a null histogram.
		/// </summary>
		bool TryGetBseHistogram(out Histogram bseHistogram);
	}
}
