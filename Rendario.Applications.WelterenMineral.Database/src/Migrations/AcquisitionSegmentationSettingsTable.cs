/*
 * Creates one table of acquisition segmentation settings, keyed by its own Guid and tied to a tile
 * set only through the TileSet_Id value, with no foreign key.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The segmentation settings each tile set was acquired with, which the particulation reads.
    /// </summary>
    [Migration(202102091215)]
    public class AcquisitionSegmentationSettingsTable : MreMigration
    {
        /// <summary>
        /// Up is overridden without calling the base, so this migration is never registered for
        /// work outside the transaction.
        /// </summary>
        public override void Up()
        {
            Create.Table("AcquisitionSegmentationSettings")
                .WithColumn("Id").AsGuid().NotNullable().PrimaryKey()
                .WithColumn("TileSet_Id").AsGuid().NotNullable()
                .WithColumn("SegmentationSettingsXmlString").AsString().Nullable()
                .WithColumn("ParticleSplitAlgorithm").AsString().Nullable();
        }

        public override void Down()
        {
            Delete.Table("AcquisitionSegmentationSettings");
        }
    }
}
