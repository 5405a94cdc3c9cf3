/*
 * Builds a property calculator from the mineral database, the liberation, ESD and
 * perimeter-coordinate services, and one pixel size in microns.
 */
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;

namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// Creates a property calculator for a given pixel size in microns.
    /// </summary>
    public interface IPropertyCalculatorFactory
    {
        /// <summary>
        /// The centroid-from-perimeter role is filled by an
        /// IPixelPereimeterStageCoordinateCalculator; pixelSizeMicrons is the size that the
        /// calculator's micrometre conversions use.
        /// </summary>
        IPropertyCalculator Create(IMineralDatabase mineralDatabase,
            ILiberationAreaCalculationService liberationAreaCalculationService,
            ILiberationPerimeterCalculationService liberationPerimeterCalculationService,
            IESDCalculationService esdCalculationService,
            IPixelPereimeterStageCoordinateCalculator centroidFromPerimeterService, double pixelSizeMicrons);
    }
}
