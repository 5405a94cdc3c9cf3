using Welteren.Math;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// The stage position of a perimeter's centroid, with the centroid's distance from the
    /// perimeter in pixels.
    /// </summary>
    public class StageCentroidCoordinates
    {
        public StageCentroidCoordinates()
        {
            CentroidStageCoordinates = new PointDouble();
        }

        public StageCentroidCoordinates(PointDouble centroidStageCoordinates, double pixelDistanceFromBoundary)
        {
            CentroidStageCoordinates = centroidStageCoordinates;
            PixelDistanceFromBoundary = pixelDistanceFromBoundary;
        }

        public PointDouble CentroidStageCoordinates { get; }

        public double PixelDistanceFromBoundary { get; }
    }
}
