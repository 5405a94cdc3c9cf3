/*
 * Builds a PropertyCalculator from the supplied services and pixel size. Each call creates a new
 * PerimeterMerge and passes it in as the perimeter joiner.
 */
using Autofac;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.MineralDatabase;
using ImageProcessing.ParticleProcessing;
using Rendario.Applications.WelterenMineral.BasicTypes.Classification;

namespace WelterenMineralModel.Reporting
{
    public class PropertyCalculatorFactory : IPropertyCalculatorFactory
    {
        public IPropertyCalculator Create( IMineralDatabase mineralDatabase,
            ILiberationAreaCalculationService liberationAreaCalculationService, 
            ILiberationPerimeterCalculationService liberationPerimeterCalculationService,
            IESDCalculationService esdCalculationService,
            IPixelPereimeterStageCoordinateCalculator centroidFromPerimeterService,
            double pixelSizeMicrons)
        {
            // The argument order matters here: the constructor takes both liberation services as
            // the same type, so swapping area and perimeter would still compile but give the wrong
            // results.
            return new PropertyCalculator(mineralDatabase, 
                liberationAreaCalculationService, 
                liberationPerimeterCalculationService,
                esdCalculationService, 
                new PerimeterMerge(), 
                centroidFromPerimeterService, 
                pixelSizeMicrons);
            
        }
    }
}
