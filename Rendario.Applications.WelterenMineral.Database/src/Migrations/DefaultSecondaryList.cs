/*
 * Fills in the default secondary list by running CreateDefaultSecondaryListCommand on the
 * migration's connection and transaction, so its work commits with the migration. Its version
 * places it after GroupingTables, and it cannot be rolled back.
 */
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Database.SharedCommands;
using System;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    // this must be after the last unique identifer change
    [Migration(202002120900)]
    public class DefaultSecondaryList : MreMigration
    {
        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                var defaultSecondaryListCommand = new CreateDefaultSecondaryListCommand();

                defaultSecondaryListCommand.Run(c, t);
            });
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
