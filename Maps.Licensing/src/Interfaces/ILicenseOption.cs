namespace Maps.Licensing.Interfaces
{
    /// <summary>
    /// One licensed option as the license service reports it.
    /// </summary>
    public interface ILicenseOption
    {
        bool IsActivated { get; }
    }
}
