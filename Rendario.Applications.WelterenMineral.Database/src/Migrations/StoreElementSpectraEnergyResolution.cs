/*
 * Renames four calibration columns in both reference spectra tables and adds a nullable MnFWHMKv
 * column to each. It also fills the renamed ZeroPeakEnergyOffsetKeV column, where it is null, from
 * the channel offset and the energy per channel.
 */
using System;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202006031408)]
    public class StoreElementSpectraEnergyResolution : MreMigration
    {
        private const string MineralReferenceSpectra = "MineralReferenceSpectra";
        private const string ElementReferenceSpectra = "ElementReferenceSpectra";

        public override void Up()
        {            
            foreach (var table in new[] { MineralReferenceSpectra, ElementReferenceSpectra })
            {
                Execute.Sql(RawSqlMigrations.RenameColumnOnTable(table, "CalibrationAbs", "ZeroPeakEnergyOffsetKeV"));
                Execute.Sql(RawSqlMigrations.RenameColumnOnTable(table, "SigmaAbs", "unused1"));
                Execute.Sql(RawSqlMigrations.RenameColumnOnTable(table, "SigmaLin", "unused2"));
                Execute.Sql(RawSqlMigrations.RenameColumnOnTable(table, "CuCountRate", "unused3"));

                // Must run after the rename, which gives the column its new name. For example,
                // ZeroPeakChannelOffset 20 and EnergyPerChannelKeV 0.01 give -0.2. Rows that
                // already hold a value are left unchanged.
                var sql = $"UPDATE {table} SET ZeroPeakEnergyOffsetKeV = (-ZeroPeakChannelOffset*EnergyPerChannelKeV) WHERE ZeroPeakEnergyOffsetKeV is null";
                Execute.Sql(sql);

                Alter.Table(table)
                    .AddColumn("MnFWHMKv").AsDouble().Nullable().WithDefaultValue(null);
            }

        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
