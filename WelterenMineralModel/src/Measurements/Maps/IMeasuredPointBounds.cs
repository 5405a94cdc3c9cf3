namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    /// <summary>
    /// A measured point whose position in the stitched image is worked out on first use.
    /// </summary>
    public interface IMeasuredPointBounds
    {
        IXRayPosition PositionAndSpectrum { get; }
    }
}
