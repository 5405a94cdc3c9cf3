using System.Collections.Generic;
using FluentMigrator;
using FluentMigrator.Expressions;
using FluentMigrator.Model;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    /// <summary>
    /// Create-table expression that carries foreign keys for output inside the CREATE TABLE
    /// statement.
    /// </summary>
    public class SQLiteCreateTableExpression : CreateTableExpression
    {
        public SQLiteCreateTableExpression()
        {
            ForeignKeys = new List<ForeignKeyDefinition>();
        }
        
        public IList<ForeignKeyDefinition> ForeignKeys { get; set; }
        /// <summary>
        /// Conventions must reach each foreign key as well, or their default names stay unset.
        /// </summary>
        public override void ApplyConventions(IMigrationConventions conventions)
        {
            base.ApplyConventions(conventions);
            foreach (var fk in ForeignKeys)
            {
                fk.ApplyConventions(conventions);
            }
        }

        /// <summary>
        /// Errors from each foreign key are added so that invalid keys fail validation along with
        /// the table.
        /// </summary>
        public override void CollectValidationErrors(ICollection<string> errors)
        {
            base.CollectValidationErrors(errors);
            foreach (var fk in ForeignKeys)
            {
                fk.CollectValidationErrors(errors);
            }
        }
    }
}
