/*
 * Adds sample and measurement metadata columns to TileSets in one Alter chain. SampleDepth and
 * SampleDepthUnits are stored under the column names Depth and DepthUnits.
 */
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201909051035)]
    public class TileSetReportingAdditional : MreMigration
    {
        private const string TileSetsTable = "TileSets";
        private const string SizeFractionWeight = "SizeFractionWeight";
        private const string SampleDepth = "Depth";
        private const string SampleDepthUnits = "DepthUnits";
        private const string SampleType = "SampleType";
        private const string ElapsedClassificationTime = "ElapsedClassificationTime";
        private const string MeasurementMode = "MeasurementMode";


        public override void Up()
        {
            // The four descriptive columns are nullable and stay null on existing rows.
            // ElapsedClassificationTime and MeasurementMode get defaults of 0 and "Grid", so rows
            // without a value receive those.
            Alter.Table(TileSetsTable)
                .AddColumn(SizeFractionWeight).AsDouble().Nullable()
                .AddColumn(SampleDepth).AsDouble().Nullable()
                .AddColumn(SampleDepthUnits).AsString().Nullable()
                .AddColumn(SampleType).AsString().Nullable()
                .AddColumn(ElapsedClassificationTime).AsDouble().WithDefaultValue(0d)
                .AddColumn(MeasurementMode).AsString().WithDefaultValue("Grid");
        }

        public override void Down()
        {
            throw new System.NotImplementedException();
        }
    }
}
