/*
 * Sets the stored default of the PropertyDescriptor named Density to '0'. String.Format gets no
 * arguments here, so the SQL runs unchanged, and Down throws.
 */
using System;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;


namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  [Migration(201604181817)]
  public class DefaultValueForDensity : MreMigration
  {
    public override void Down()
    {
      throw new NotImplementedException();
    }

    public override void Up()
    {
      Execute.Sql(String.Format("UPDATE PropertyDescriptor SET DefaultValue='0' WHERE Name = 'Density'"));
    }
  }
}
