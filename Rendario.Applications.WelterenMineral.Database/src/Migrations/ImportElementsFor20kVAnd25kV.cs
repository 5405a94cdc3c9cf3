/*
 * Reads element reference spectra from a semicolon-separated CSV embedded in the assembly and
 * inserts one ElementReferenceSpectra row per line, each with a new Id. Every line must have
 * exactly 13 fields, and the first line that does not stops the migration with an exception.
 * Rolling back is refused.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Reflection;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [FluentMigrator.Migration(201509281730)]
    public class ImportElementsFor20kVAnd25kV : MreMigration
    {
        public override void Down()
        {
            throw new NotSupportedException();
        }

        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                // GetManifestResourceStream returns null when the resource name is not found, and
                // the StreamReader constructor then throws.
                using (var sr = new StreamReader(Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Rendario.Applications.WelterenMineral.Database.Resources.ElementData_20_25kV.csv")))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        var split = line.Split(';');
                        // A blank line, or one with another field count such as 'a;b' giving 2
                        // fields, goes to the else branch; bad lines are never skipped.
                        if (line.Length > 0 && split.Length == 13)
                        {
                            using (var cmd = c.CreateCommand())
                            {
                                // Only the table name and the Id are formatted into the SQL text.
                                // The Id is whatever SQLiteHelper.GetNewGuid returns, written in
                                // literally, while the 13 CSV values are bound as @c1 to @c13.
                                cmd.CommandText = string.Format(@"INSERT INTO {0} (Id, SystemConfig_SEMModel, SystemConfig_XRayDetectorModel, SystemConfig_BeamVoltageKeV, EnergyPerChannelKeV, ZeroPeakChannelOffset, ChannelCounts, RealTime, LiveTime, CuCountRate, CalibrationAbs, SigmaAbs, SigmaLin, AtomicNumber) VALUES ({1}, @c1, @c2, @c3, @c4, @c5, @c6, @c7, @c8, @c9, @c10, @c11, @c12, @c13)", 
                                                                "ElementReferenceSpectra", SQLiteHelper.GetNewGuid());

                                cmd.Parameters.Add(new SQLiteParameter("@c1", DbType.String) {Value = split[0]});
                                cmd.Parameters.Add(new SQLiteParameter("@c2", DbType.String) {Value = split[1]});
                                // Numbers are parsed with the invariant culture, so the decimal
                                // separator in the file must be a point whatever the machine's
                                // locale.
                                cmd.Parameters.Add(new SQLiteParameter("@c3", DbType.Decimal) {Value = Convert.ToDouble(split[2], CultureInfo.InvariantCulture)});
                                cmd.Parameters.Add(new SQLiteParameter("@c4", DbType.Decimal) {Value = Convert.ToDouble(split[3], CultureInfo.InvariantCulture)});
                                cmd.Parameters.Add(new SQLiteParameter("@c5", DbType.Int32) {Value = Convert.ToInt32(split[4])});

                                // Channel counts arrive Base64-encoded and are stored as a binary
                                // blob; invalid Base64 throws FormatException.
                                cmd.Parameters.Add(new SQLiteParameter("@c6", DbType.Binary) {Value = Convert.FromBase64String(split[5])});
                                // Fields 7 to 12 are optional: an empty string is stored as NULL,
                                // and anything else must parse as a double.
                                cmd.Parameters.Add(new SQLiteParameter("@c7", DbType.Decimal) {Value = string.IsNullOrEmpty(split[6]) ? null : (double?) Convert.ToDouble(split[6], CultureInfo.InvariantCulture)});
                                cmd.Parameters.Add(new SQLiteParameter("@c8", DbType.Decimal) {Value = string.IsNullOrEmpty(split[7]) ? null : (double?) Convert.ToDouble(split[7], CultureInfo.InvariantCulture)});
                                cmd.Parameters.Add(new SQLiteParameter("@c9", DbType.Decimal) {Value = string.IsNullOrEmpty(split[8]) ? null : (double?) Convert.ToDouble(split[8], CultureInfo.InvariantCulture)});
                                cmd.Parameters.Add(new SQLiteParameter("@c10", DbType.Decimal) {Value = string.IsNullOrEmpty(split[9]) ? null : (double?) Convert.ToDouble(split[9], CultureInfo.InvariantCulture)});
                                cmd.Parameters.Add(new SQLiteParameter("@c11", DbType.Decimal) {Value = string.IsNullOrEmpty(split[10]) ? null : (double?) Convert.ToDouble(split[10], CultureInfo.InvariantCulture)});
                                cmd.Parameters.Add(new SQLiteParameter("@c12", DbType.Decimal) {Value = string.IsNullOrEmpty(split[11]) ? null : (double?) Convert.ToDouble(split[11], CultureInfo.InvariantCulture)});

                                // The last field fills AtomicNumber and must parse as an integer.
                                cmd.Parameters.Add(new SQLiteParameter("@c13", DbType.Int32) {Value = Convert.ToInt32(split[12])});

                                cmd.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            throw new InvalidDataException("The csv file doesn't contain the required fields for migration.");
                        }
                    }
                }
            });
        }
    }
}
