/*
 * Points every Recipe at the palette named 'Default' by overwriting CategoryPalette_Id with no
 * WHERE filter; its version sorts after UpdateRecipePalettesColumns, which creates that column.
 * Without such a palette the column becomes NULL.
 */
using FluentMigrator;
using System.ComponentModel.DataAnnotations;
using Rendario.Applications.WelterenMineral.Utils.Databases;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201507101530)]
    public class AddDefaultPaletteRecipe : MreMigration
    {

        public override void Up()
        {

            string updateCmd = @"update Recipe set CategoryPalette_Id = (SELECT Id FROM Palette WHERE Name = 'Default')";
            Execute.WithConnection((c, t) =>
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = t;
                    cmd.CommandText = updateCmd;
                    cmd.ExecuteNonQuery();
                }
            });
        }

    }

}
