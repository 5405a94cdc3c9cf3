/*
 * Strips a fixed-length prefix from CategoryId for categories at the 'Mineral' and 'Mineral
 * Variety' grouping levels.
 */
using FluentMigrator;
using System.ComponentModel.DataAnnotations;
using Rendario.Applications.WelterenMineral.Utils.Databases;
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201507291505)]
    public class CorrectCategoryId : MreMigration
    {
        public override void Up()
        {
            // SUBSTR is 1-based, so starting at 4 drops three characters: 'abcXY' becomes 'XY'.
            // The next statement, starting at 13, drops twelve.
            Execute.Sql(@"UPDATE Category SET CategoryId = SUBSTR(CategoryId, 4, LENGTH(CategoryId)) WHERE Level_Id in (SELECT Id FROM GroupingLevel WHERE Name = 'Mineral');");

            Execute.Sql(@"UPDATE Category SET CategoryId = SUBSTR(CategoryId, 13, LENGTH(CategoryId)) WHERE Level_Id in (SELECT Id FROM GroupingLevel WHERE Name = 'Mineral Variety');");

        }

    }

}
