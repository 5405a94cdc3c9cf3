/*
 * Makes a list of result-image updaters act as a single IResultImagesBuilder by passing each call
 * on to its items in list order. UpdateSpatialData and ClassificationFinished reach every item.
 * All other members reach only the items that also implement IResultImagesBuilder. For the
 * histogram methods, the first builder that answers wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenMineralModel.Classification
{
	public class ResultImagesBuilderComposite : IResultImagesBuilder
	{
		private readonly List<IResultImagesUpdater> _buildersAndUpdaters;
		private readonly List<IResultImagesBuilder> _builders;

		public ResultImagesBuilderComposite(IEnumerable<IResultImagesUpdater> buildersAndUpdaters)
		{
			_buildersAndUpdaters = buildersAndUpdaters.ToList();
			// The builder subset is taken once here, so it keeps the order of the original list.
			_builders = _buildersAndUpdaters.OfType<IResultImagesBuilder>().ToList();
		}

		public void UnlockElementImagesAfterUpdatesComplete()
		{
			_builders.ForEach(b => b.UnlockElementImagesAfterUpdatesComplete());
		}

		public void BlankImages()
		{
			_builders.ForEach(b => b.BlankImages());
		}

		public void LockImagesToPrepareForUpdates()
		{
			_builders.ForEach(b => b.LockImagesToPrepareForUpdates());
		}

		public void UpdateSpatialData(IClassifiedPoint classification)
		{
			_buildersAndUpdaters.ForEach(b => b.UpdateSpatialData(classification));
		}

		public void UpdateElementData(IImageRegion imageRegion, IEnumerable<ElementConcentration> elementValues)
		{
			_builders.ForEach(b => b.UpdateElementData(imageRegion, elementValues));
		}

		public void ClassificationFinished()
		{
			_buildersAndUpdaters.ForEach(b => b.ClassificationFinished());
		}

		public void UnlockImagesAfterUpdatesComplete()
		{
			_builders.ForEach(b => b.UnlockImagesAfterUpdatesComplete());
		}

		public void SaveAndClose(ManualResetEvent cancel)
		{
			_builders.ForEach(b => b.SaveAndClose(cancel));
		}

		public void CopyExistingFiles(string dataFolder, string measurementId, Action<double> progressUpdate)
		{
			_builders.ForEach(b => b.CopyExistingFiles(dataFolder, measurementId, progressUpdate));
		}

		/// <summary>
		/// True as soon as any builder needs pre-processed files, and false when there are no
		/// builders.
		/// </summary>
		public bool NeedToGeneratePreProcessedFiles => _builders.Any(b => b.NeedToGeneratePreProcessedFiles);

		/// <summary>
		/// Disposes every item that implements IDisposable, including updaters that are not
		/// builders.
		/// </summary>
		public void Dispose()
		{
			foreach (var item in _buildersAndUpdaters.OfType<IDisposable>())
			{
				item.Dispose();
			}
		}

		/// <summary>
		/// Returns the first non-null task, and builders after it are not asked to start. Returns
		/// null when no builder supplies a task.
		/// </summary>
		public Task<Histogram> StartGeneratingBseHistogram()
		{
			foreach (var builder in _builders)
			{
				var histogramTask = builder.StartGeneratingBseHistogram();

				if (histogramTask != null)
				{
					return histogramTask;
				}
			}

			return null;
		}
		/// <summary>
		/// Stops at the first builder that has a histogram. If none has one, the out value is set
		/// to null and the method returns false.
		/// </summary>
		public bool TryGetBseHistogram(out Histogram bseHistogram)
		{
			foreach (var builder in _builders)
			{
				if (builder.TryGetBseHistogram(out bseHistogram))
				{
					return true;
				}
			}
			bseHistogram = null;
			return false;
		}
	}
}
