/*
 * An unchangeable pair of a column name and its ColumnType; ToString prints the name followed by
 * the type in brackets.
 */
using System.Diagnostics.CodeAnalysis;

namespace WelterenMineralModel.Reporting
{
    public class ColumnHeader
    {
        [SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
        public ColumnHeader(string name, ColumnType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public ColumnType Type { get; }
        public override string ToString() => $"{Name} ({Type})";
    }
}
