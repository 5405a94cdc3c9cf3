using System;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Type allocated to each ColumnHeader corresponding to its associated underlying data type.
    /// </summary>
    public enum ColumnType
    {
        /// <summary>
        /// Cell values of each column are formatted according to this type when tables are shown or
        /// exported.
        /// </summary>
        String,
        Double,
        Integer,
        Long,
        Percentage,
        Scientific,
    }
}
