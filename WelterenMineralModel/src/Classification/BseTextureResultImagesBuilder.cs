using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Classification.Pyramids.Renderers;

namespace WelterenMineralModel.Classification
{
	/// <summary>
	/// The BSE image of a Maps measurement's results: the measurement's BSE pyramid, copied into the results folder
	/// as its BSE texture layer when the results do not hold it yet; and the element images, one grey-level pyramid
	/// per element (its concentration at each point), written through the render sink as the other result pyramids
	/// are. It draws no classified images.
	/// </summary>
	public class BseTextureResultImagesBuilder : IResultImagesBuilder
	{
		private readonly string _bseTexturePyramidFolder;
		private readonly PyramidDataPaths _pyramidDataPaths;
		private readonly IRenderSink _renderSink;
		private readonly Size _imageSize;
		private readonly Dictionary<int, PyramidAndQueue<double>> _elementPyramids = new Dictionary<int, PyramidAndQueue<double>>();

		public BseTextureResultImagesBuilder(string processedFolder, IRenderSink renderSink, Size imageSize)
		{
			_pyramidDataPaths = new PyramidDataPaths(processedFolder);
			_bseTexturePyramidFolder = _pyramidDataPaths.PathToTextureLayerPyramid(TextureLayer.Bse);
			_renderSink = renderSink;
			_imageSize = imageSize;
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

		/// <summary>
		/// Writes out what is still queued and closes the element pyramids.
		/// </summary>
		public void UnlockElementImagesAfterUpdatesComplete()
		{
			lock (_elementPyramids)
			{
				foreach (var pyramid in _elementPyramids.Values)
				{
					pyramid.Dispose();
				}

				_elementPyramids.Clear();
			}
		}

		public void BlankImages()
		{
		}

		public void LockImagesToPrepareForUpdates()
		{
		}

		/// <summary>
		/// Called from several threads at once; an element's pyramid is created at its first point.
		/// </summary>
		public void UpdateElementData(IImageRegion imageRegion, IEnumerable<ElementConcentration> elementValues)
		{
			foreach (var element in elementValues)
			{
				PyramidAndQueue<double> pyramid;
				lock (_elementPyramids)
				{
					if (!_elementPyramids.TryGetValue(element.AtomicNumber, out pyramid))
					{
						pyramid = _renderSink.CreateGrayscalePyramid(_pyramidDataPaths.PathToElementPyramid(element.AtomicNumber), _imageSize);
						_elementPyramids.Add(element.AtomicNumber, pyramid);
					}
				}

				pyramid.Queue.Add(imageRegion, element.Concentration);
			}
		}

		/// <summary>
		/// The analyser unlocks the images once every image task, the element images' included, has ended.
		/// </summary>
		public void UnlockImagesAfterUpdatesComplete()
		{
			UnlockElementImagesAfterUpdatesComplete();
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
