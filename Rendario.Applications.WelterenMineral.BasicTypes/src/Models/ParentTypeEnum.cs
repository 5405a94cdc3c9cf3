namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    ///     An enum used in Maps databases to refernce what a parameter is.
    /// </summary>
    public enum ParentTypeEnum
    {
        /// <summary>
        /// These numbers are stored in databases, so they must not be changed.
        /// </summary>
        Mineral = 0,
        Spectrum = 1,
        MeasuredItem = 2
    }
}
