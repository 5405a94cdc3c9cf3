/*
 * Adds a nullable Guid column MineralId to the particle image layer table, so rows already stored
 * hold null there.
 */
using FluentMigrator;

namespace Welteren.LithotypeModel.Migrations
{
    [Migration(201406231555)]
    public class AddMineralId : Migration
    {
        #region Overrides
        public override void Up()
        {
            Alter.Table("ParticleImageLayer")
                .AddColumn("MineralId")
                .AsGuid().Nullable();
        }

        public override void Down()
        {

        }
        #endregion
    }
}
