namespace Rendario.Applications.WelterenMineral.BasicTypes.Classification
{
    /// <summary>
    /// Liberation worked out from the areas of a particle's grains.
    /// </summary>
    public interface ILiberationAreaCalculationService : ILiberationCalculationService
    {
    }

    /// <summary>
    /// Liberation worked out from the shared perimeters of a particle's grains.
    /// </summary>
    public interface ILiberationPerimeterCalculationService : ILiberationCalculationService
    {
    }
}
