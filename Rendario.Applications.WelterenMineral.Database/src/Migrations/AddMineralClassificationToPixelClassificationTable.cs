namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    using System.Data.SQLite;
    
    using FluentMigrator;
    
    /// <summary>
    /// Purpose of this migration is to add the Mineral Classification columns to the
    /// pixel classification table.  
    /// </summary>
    /// <seealso cref="FluentMigrator.Migration" />
    [Migration(201806191331)]
    public class AddMineralClassificationToPixelClassificationTable : MreMigration
    {
        /// <summary>
        /// Performs the forward database migration.
        /// </summary>
        public override void Up()
        {
            // Every added column is nullable so rows that already exist in PixelClassifications
            // stay valid; they hold null until classification results are written. The four bounds
            // columns use the same names as the spatial lookup table's key columns.
            this.Alter.Table("PixelClassifications")
                    .AddColumn("CompositionStore").AsString().Nullable()
                    .AddColumn("DominantMineral").AsGuid().Nullable()
                    .AddColumn("DominantMineralType").AsInt16().Nullable()
                    .AddColumn("GlobalPositionX").AsInt32().Nullable()
                    .AddColumn("GlobalPositionY").AsInt32().Nullable()
                    .AddColumn("GlobalRepresentedRegionBounds_MinX").AsInt32().Nullable()
                    .AddColumn("GlobalRepresentedRegionBounds_MaxX").AsInt32().Nullable()
                    .AddColumn("GlobalRepresentedRegionBounds_MinY").AsInt32().Nullable()
                    .AddColumn("GlobalRepresentedRegionBounds_MaxY").AsInt32().Nullable();
        }
    }
}
