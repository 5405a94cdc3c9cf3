/*
 * Swaps the names of two chlorite categories by setting CategoryId 01.05.04 to Mg-Chlorite and
 * 01.05.06 to Fe-Chlorite.
 */
namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using System;

    using FluentMigrator;

    [Migration(201511181214L)]
    public class SwapFeMgChloriteNames : MreMigration
    {
        public override void Up()
        {
            // Both updates match on CategoryId rather than Name, so the two renames never match
            // each other's rows.
            var swapFirstToFe = "UPDATE Category SET Name='Mg-Chlorite' WHERE CategoryId='01.05.04'";
            var swapSecondToFe = "UPDATE Category SET Name='Fe-Chlorite' WHERE CategoryId='01.05.06'";
            this.Execute.Sql(swapFirstToFe);
            this.Execute.Sql(swapSecondToFe);
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
