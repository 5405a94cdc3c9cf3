using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

using Maps.Common.OpenCV;

using Rendario.Applications.Perseus.Base.Types;
using System.Threading;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Interface for accessible helper functions in <see cref="Maps.Common.ImageProcessingAdapter"/>.
    /// </summary>
    public interface IImageProcessingService
    {
        /// <summary>
        /// Searches searchLayers for places that match patternImage. patternImagePixelSize gives
        /// the pattern's scale, so matches are found at the right size. Progress goes to
        /// progressUpdateCallback; the token stops the search.
        /// </summary>
        Task<ImageFinderResults> MatchAndFindImages(
            PatternImageFinderParameters searchParams,
           IEnumerable<IVisibleLayer> searchLayers,
            BitmapSource patternImage,
            Length patternImagePixelSize,
            ProgressUpdateDelegate progressUpdateCallback,
            CancellationToken cancellationToken);

        /// <summary>
        /// Matching a image.
        /// </summary>
        /// <param name="matchParams">Params</param>
        /// <returns>The result of the matching.</returns>
        Task<MatchImageResults> MatchImageAsync(MatchImageParameters matchParams);

        /// <summary>
        /// Perform rotation on tiff file with the given angle.
        /// </summary>
        /// <param name="imageFile">The address of the tiff file.</param>
        /// <param name="rotationAngle">Rotation angle.</param>
        void RotateImage(string imageFile, Angle rotationAngle);

        /// <summary>
        /// Rotates the tiff by rotationAngle; unlike RotateImage, this one keeps the image data
        /// that goes with it.
        /// </summary>
        void RotateImageAndKeepData(string imageFile, Angle rotationAngle);

        /// <summary>
        /// Merges the focus stack given by imageFiles into one image at outputPath.
        /// </summary>
        void MergeFocusStack(List<string> imageFiles, string outputPath);
    }
}
