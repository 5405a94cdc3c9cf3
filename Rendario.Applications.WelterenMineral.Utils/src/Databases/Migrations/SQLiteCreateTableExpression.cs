using System.Collections.Generic;
using System.Linq;
using FluentMigrator;
using FluentMigrator.Expressions;
using FluentMigrator.Model;
using FluentMigrator.Validation;

namespace Rendario.Applications.WelterenMineral.Utils.Databases.Migrations
{
    /// <summary>
    /// Create-table expression that carries foreign keys for output inside the CREATE TABLE
    /// statement.
    /// </summary>
    public class SQLiteCreateTableExpression : CreateTableExpression, IValidationChildren
    {
        public SQLiteCreateTableExpression()
        {
            ForeignKeys = new List<ForeignKeyDefinition>();
        }
        
        public IList<ForeignKeyDefinition> ForeignKeys { get; set; }
        /// <summary>
        /// Validation must reach each foreign key as well, so that invalid keys fail validation
        /// along with the table.
        /// </summary>
        IEnumerable<object> IValidationChildren.Children => Columns.Cast<object>().Concat(ForeignKeys);
    }
}
