/*
 * Adds BSE calibration storage: a table of reference materials and a table of calibration entries
 * that refer to it. It then seeds one reference row for each entry in the fixed material list. The
 * nested row class computes each seeded row's mean atomic number and calibrated BSE percent from
 * the chemical formula at migration time, and its properties parse the formula again on every
 * read. The seeding runs on the migration's own connection and transaction, so the rows commit or
 * roll back together with the table creation. Rolling this migration back is not supported.
 */
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.QSUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202001071323)]
    public class BseCalibrationCurve : MreMigration
    {
        /// <summary>
        /// Maps display name to chemical formula for the nine seeded reference materials. The name
        /// also feeds the row Id, and the formula drives both computed columns.
        /// </summary>
        private static readonly Dictionary<string, string> ReferenceBseCalibrationMaterials =
            new Dictionary<string, string>
            {
                { "Barite", "BaSO4" },
                { "Calcite", "CaCO3" },
                { "Chalcopyrite", "CuFeS2" },
                { "Copper", "Cu" },
                { "Galena", "PbS" },
                { "Gold", "Au" },
                { "Silver", "Ag" },
                { "Quartz", "SiO2" },
                { "Rutile", "TiO2" }
            };

        public override void Up()
        {
            Create.Table("BseCalibrationReferences")
                .WithColumn("Id").AsGuid().PrimaryKey().NotNullable()
                .WithColumn("Name").AsString().Nullable()
                .WithColumn("ChemicalFormula").AsString().Nullable()
                .WithColumn("MeanAtomicNumber").AsDouble()
                .WithColumn("CalibratedBsePercent").AsDouble();

            MreCreate.MreTable("BseCalibrationEntry")
                .WithColumn("Id").AsGuid().PrimaryKey().NotNullable()
                .SQLiteForeignKey("fk_BseCalibrationReferences", null, "BseCalibrationReferences", "Id")
                .OnDeleteOrUpdate(Rule.Cascade)
                .WithColumn("MeasuredDate").AsDateTime()
                .WithColumn("MeasuredBsePercent").AsDouble()
                .WithColumn("CalibratedBsePercent").AsDouble();

            Execute.WithConnection((c, t) =>
            {
                foreach (var reference in ReferenceBseCalibrationMaterials)
                {
                    var row = new BseCalibrationReference
                    {
                        Name = reference.Key,
                        ChemicalFormula = reference.Value
                    };

                    using (var cmd = c.CreateCommand())
                    {
                        // Binding the command to the migration transaction keeps each insert in
                        // the same unit of work as the schema changes above.
                        cmd.Transaction = t;
                        cmd.CommandText =
                            "INSERT INTO BseCalibrationReferences(Id, Name, ChemicalFormula, MeanAtomicNumber, CalibratedBsePercent) VALUES(@c1, @c2, @c3, @c4, @c5)";

                        // The Id comes from GuidUtility, which is given the material name.
                        cmd.Parameters.Add(
                            new SQLiteParameter("@c1", DbType.Guid)
                                { Value = Utils.GuidUtility.CreateBseCalibrationGuid(row.Name) });
                        cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = row.Name });
                        cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.String)
                            { Value = row.ChemicalFormula });
                        cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.Double)
                            { Value = row.MeanAtomicNumber });
                        cmd.Parameters.Add(new SQLiteParameter("@c5", DbType.Double)
                            { Value = row.CalibratedPercent });

                        cmd.ExecuteNonQuery();
                    }
                }
            });
        }

        public override void Down()
        {
            throw new NotSupportedException();
        }

        private class BseCalibrationReference
        {
            public string Name;
            public string ChemicalFormula;

            public double MeanAtomicNumber => new ChemicalFormulaParser().GetMeanAtomicNumberFromChemicalFormula(ChemicalFormula, false);

            public double CalibratedValueAs8BitIntensity
            {
                get
                {
                    // Weight percentages are re-keyed by atomic number for the periodic-table
                    // lookup. ToDictionary throws if two parsed keys share an atomic number.
                    var elementTuples = new ChemicalFormulaParser()
                        .ParseWeightPercentage(ChemicalFormula)
                        .ToDictionary(kvp => kvp.Key.AtomicNumber, kvp => kvp.Value);
                    var bsePercentage = QSPeriodicTable.GetCalibratedBackscatter(elementTuples);

                    return bsePercentage;
                }
            }

            /// <summary>
            /// Scales an 8-bit intensity to a percentage. For example, 51 gives 51 / 255 × 100 =
            /// 20, and 255 gives 100.
            /// </summary>
            public double CalibratedPercent => (CalibratedValueAs8BitIntensity / 255.0) * 100.0;
        }
    }
}
