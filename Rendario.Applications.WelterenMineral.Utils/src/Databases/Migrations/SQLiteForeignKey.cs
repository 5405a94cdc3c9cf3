/*
 * Renders foreign-key definitions as FOREIGN KEY clauses for a SQLite CREATE TABLE statement,
 * quoting names with the quoter it is given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using FluentMigrator;
using FluentMigrator.Model;
using FluentMigrator.Runner.Generators;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    /// <summary>
    /// Receives "DELETE" or "UPDATE" with the key's rule and returns the text for that action.
    /// </summary>
    public delegate string FuncFormat(string action, Rule rule);

    public interface IForeignKey
    {
        string Generate(IEnumerable<ForeignKeyDefinition> foreignKeys, FuncFormat funcFormat);
    }

    public class SQLiteForeignKey : IForeignKey
    {
        private readonly IQuoter _quoter;

        /// <summary>
        /// Each clause starts with a comma so it can follow the column list directly.
        /// </summary>
        public string CreateForeignKey => ", FOREIGN KEY({0}) REFERENCES {1}({2}) {3} {4}";

        public SQLiteForeignKey(IQuoter quoter)
        {
            _quoter = quoter;
        }

        public IQuoter Quoter => _quoter;

        public string Generate(IEnumerable<ForeignKeyDefinition> foreignKeys, FuncFormat funcFormat)
        {
            // Joins the clauses without a separator, since each one carries its own leading comma;
            // an empty list gives an empty string.
            return String.Concat(foreignKeys
                .Select(x => Generate(x, funcFormat))
                .ToArray());
        }

        private string Generate(ForeignKeyDefinition foreignKey, FuncFormat funcFormat)
        {
            // A key with no columns on either side, or with unequal counts, throws
            // ArgumentException.
            if (!foreignKey.HasForeignAndPrimaryColumnsDefined() || foreignKey.PrimaryColumns.Count != foreignKey.ForeignColumns.Count)
            {
                throw new ArgumentException("Number of primary columns and secondary columns must be equal and not null");
            }

            var primaryColumns = new List<string>();
            var foreignColumns = new List<string>();

            foreach (string primaryColumn in foreignKey.PrimaryColumns)
            {
                primaryColumns.Add(Quoter.QuoteColumnName(primaryColumn));
            }

            foreach (string foreignColumn in foreignKey.ForeignColumns)
            {
                foreignColumns.Add(Quoter.QuoteColumnName(foreignColumn));
            }

            // Columns are joined with ", ". A key from ParentId to Parent.Id yields ", FOREIGN
            // KEY(ParentId) REFERENCES Parent(Id)" with each name quoted, followed by the DELETE
            // and UPDATE text from funcFormat.
            return String.Format(CreateForeignKey,
                String.Join(", ", foreignColumns.ToArray()),
                Quoter.QuoteTableName(foreignKey.PrimaryTable),
                String.Join(", ", primaryColumns.ToArray()),
                funcFormat("DELETE", foreignKey.OnDelete),
                funcFormat("UPDATE", foreignKey.OnUpdate)
            );
        }
    }
}
