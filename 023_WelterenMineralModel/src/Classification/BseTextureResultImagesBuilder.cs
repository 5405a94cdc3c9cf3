using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenMineralModel.Classification.Pyramids;

namespace WelterenMineralModel.Classification
{
	/// <summary>
	/// The BSE image of a Maps measurement's results: the measurement's BSE pyramid, copied into the results folder
	/// as its BSE texture layer when the results do not hold it yet. It draws no classified or element images.
	/// </summary>
	public class BseTextureResultImagesBuilder : IResultImagesBuilder
	{
		private readonly string _bseTexturePyramidFolder;

		public BseTextureResultImagesBuilder(string processedFolder)
		{
			_bseTexturePyramidFolder = new PyramidDataPaths(processedFolder).PathToTextureLayerPyramid(TextureLayer.Bse);
		}

		public bool NeedToGeneratePreProcessedFiles => !File.Exists(Path.Combine(_bseTexturePyramidFolder, "pyramid.def"));

		/// <summary>
		/// Copies every file of the measurement's BSE pyramid, keeping its folder layout.
		/// </summary>
		public void CopyExistingFiles(string dataFolder, string measurementId, Action<double> progressUpdate)
		{
			var source = Path.Combine(dataFolder, MapsBsePyramidInfo.BsePyramidFolder);
			var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
			for (var i = 0; i < files.Length; i++)
			{
				var destination = Path.Combine(_bseTexturePyramidFolder, files[i].Substring(source.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
				Directory.CreateDirectory(Path.GetDirectoryName(destination));
				File.Copy(files[i], destination, true);
				progressUpdate((i + 1) * 100.0 / files.Length);
			}
		}

		public void UpdateSpatialData(IClassifiedPoint classification)
		{
		}

		public void ClassificationFinished()
		{
		}

		public void UnlockElementImagesAfterUpdatesComplete()
		{
		}

		public void BlankImages()
		{
		}

		public void LockImagesToPrepareForUpdates()
		{
		}

		public void UpdateElementData(IImageRegion imageRegion, IEnumerable<ElementConcentration> elementValues)
		{
		}

		public void UnlockImagesAfterUpdatesComplete()
		{
		}

		public void SaveAndClose(ManualResetEvent cancel)
		{
		}

		public Task<Histogram> StartGeneratingBseHistogram() => null;

		public bool TryGetBseHistogram(out Histogram bseHistogram)
		{
			bseHistogram = null;
			return false;
		}

		public void Dispose()
		{
		}
	}
}
