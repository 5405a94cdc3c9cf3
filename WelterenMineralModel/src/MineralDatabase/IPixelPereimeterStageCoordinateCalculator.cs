/*
 * Declares conversion from pixel coordinates and pixel perimeters to stage coordinates; both
 * results are annotated NotNull, while the perimeter argument is annotated CanBeNull.
 */
using System.Drawing;
using JetBrains.Annotations;
using Welteren.Math;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    public interface IPixelPereimeterStageCoordinateCalculator
    {
        bool IsNullTransform { get; }

        [NotNull]
        PointDouble GetRectStageCoordinateFromPixelCoordinate(PointDouble pixelCoordinate);

        [NotNull]
        StageCentroidCoordinates GetStageCentroidFromPixelPerimeter([CanBeNull] Point[] pixelPerimeter);
    }
}
