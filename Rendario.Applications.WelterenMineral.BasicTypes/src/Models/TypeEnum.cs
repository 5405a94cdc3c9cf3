namespace Rendario.Applications.WelterenMineral.BasicTypes.Models
{
    /// <summary>
    ///     An enum that describes what data type the parameter is. This is used by the DB result readers
    ///     to correctly cast the value.
    /// </summary>
    public enum TypeEnum
    {
        /// <summary>
        /// These numbers are stored in databases and used to cast values when reading, so they must
        /// not be changed.
        /// </summary>
        String = 0,
        Bool = 1,
        Numeric = 2
    }
}
