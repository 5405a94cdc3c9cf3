using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The SVG outline the grain builder stores with each grain.
    /// </summary>
    [Migration(202102101200)]
    public class GrainRenderPath : MreMigration
    {
        public override void Up()
        {
            Alter.Table("GrainProperty").AddColumn("RenderPath").AsString().Nullable();
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
