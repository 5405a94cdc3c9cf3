using System.Collections.Generic;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Provides a chain of header values particularly supporting the chaining of Secondary List columns.
    /// </summary>
    public interface IColumnHeader
    {
        /// <summary>
        /// A chain of header columns, usually comprising one element only. 
        /// </summary>
        /// <remarks>The exception is the portion of an excel export header describing the Secondary List reporting group definition.</remarks>
        IList<string> ColumnHeaders { get; }
    }
}
