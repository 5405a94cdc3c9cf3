/*
 * Adds a non-nullable ClassifiedRecipeId GUID column to the TileSets table. Existing tile sets get
 * Guid.Empty, because SQLite needs a default to add a NOT NULL column.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201509141514)]
    public class AddRecipeIdToTileSet : MreMigration
    {
        private const string TableName = "TileSets";
        public override void Up()
        {
            Alter.Table(TableName).AddColumn("ClassifiedRecipeId").AsGuid().NotNullable().WithDefaultValue(System.Guid.Empty);
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
