/*
 * Seeds reference X-ray spectra from two semicolon-separated CSV resources embedded in the
 * assembly, and separately clears the live times of mineral spectra. ImportTeneoSpectra.Up runs on
 * one connection and transaction. It first calls FixTextGuidCertificationRecord.RemoveAndAdd, then
 * inserts one ElementReferenceSpectra row per element line. For each mineral line it inserts a
 * MineralReferenceSpectra row tied to a mineral found by category name and, when exactly one such
 * row exists, attaches its SpectrumProperty rows through InsertSpectrumProperty. Any malformed
 * line throws and stops the import, and neither migration can be rolled back.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;
using System.Reflection;
using System.Diagnostics;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The version number orders this migration among the others. FluentMigrator applies lower
    /// numbers first, so FixMineralLiveTimes, with its smaller number, runs before this one on a
    /// database that has neither.
    /// </summary>
    [Migration(201606221025)]
    public class ImportTeneoSpectra : MreMigration
    {
        public override void Up()
        {
            // c and t are the migration's connection and transaction; every command below is
            // created from c, so all inserts share that run.
            Execute.WithConnection((c, t) =>
            {
                // Runs before any insert in this migration, with the same connection and
                // transaction.
                FixTextGuidCertificationRecord.RemoveAndAdd(c, t);
                // Import channel spectra for element reference spectra
                var assembly = Assembly.GetExecutingAssembly();
                // The resource name must match the embedded file exactly;
                // GetManifestResourceStream returns null for an unknown name and the StreamReader
                // constructor then throws.
                using (var elementReader = new StreamReader(assembly.GetManifestResourceStream(
                    "Rendario.Applications.WelterenMineral.Database.Resources.TeneoBruker6ElementData_15_20_25kV.csv")))
                {
                    string line;
                    // Reads to the end of the stream with no header skip, so every line, including
                    // the first, must be a data row.
                    while ((line = elementReader.ReadLine()) != null)
                    {
                        var split = line.Split(new[] { ';' });
                        // A blank line or any row without exactly 13 fields aborts the whole
                        // migration rather than being skipped; for example, an empty line between
                        // two rows throws.
                        if (line.Length == 0 || split.Length != 13)
                            throw new InvalidDataException($"The element csv file doesn't contain the required " +
                                                           $"fields for migration.");
                        using (var createElementCommand = c.CreateCommand())
                        {
                            // The new Id comes from SQLiteHelper.GetNewGuid and is placed straight
                            // into the SQL text, while all CSV values are bound as parameters @c1
                            // to @c13 in column order.
                            createElementCommand.CommandText = string.Format($"INSERT INTO ElementReferenceSpectra (" +
                                                                             $"Id, SystemConfig_SEMModel, SystemConfig_XRayDetectorModel, SystemConfig_BeamVoltageKeV," +
                                                                             $" EnergyPerChannelKeV, ZeroPeakChannelOffset, ChannelCounts, RealTime, LiveTime," +
                                                                             $" CuCountRate, CalibrationAbs, SigmaAbs, SigmaLin, AtomicNumber)" +
                                                                             $" VALUES ({SQLiteHelper.GetNewGuid()}, @c1, @c2, @c3, @c4, @c5, @c6, @c7, @c8, @c9, @c10, @c11, @c12, @c13)");
                            // Field 0 is the SEM model and field 1 the detector model, both stored
                            // unchanged as text.
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c1", DbType.String) { Value = split[0] });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = split[1] });
                            // Numeric fields are parsed with the invariant culture, so a value
                            // such as "15.0" reads as 15 whatever the machine's locale.
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c3", DbType.Decimal) { Value = Convert.ToDouble(split[2], CultureInfo.InvariantCulture) });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c4", DbType.Decimal) { Value = Convert.ToDouble(split[3], CultureInfo.InvariantCulture) });
                            // Field 4 is parsed as an integer channel offset; non-integer text
                            // throws.
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c5", DbType.Int32) { Value = Convert.ToInt32(split[4]) });
                            // Field 5 holds the channel counts as Base64 and is decoded to raw
                            // bytes for the binary column; invalid Base64 throws FormatException.
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c6", DbType.Binary) { Value = Convert.FromBase64String(split[5]) });
                            // Fields 6 to 11 may be empty; an empty field becomes a null double
                            // instead of failing to parse, the same rule
                            // ConvertStringToNullableDouble applies.
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c7", DbType.Decimal)
                            {
                                Value = !String.IsNullOrEmpty(split[6])
                                    ? Convert.ToDouble(split[6], CultureInfo.InvariantCulture)
                                    : default(double?)
                            });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c8", DbType.Decimal)
                            {
                                Value = !String.IsNullOrEmpty(split[7])
                                    ? Convert.ToDouble(split[7], CultureInfo.InvariantCulture)
                                    : default(double?)
                            });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c9", DbType.Decimal)
                            {
                                Value = !String.IsNullOrEmpty(split[8])
                                    ? Convert.ToDouble(split[8], CultureInfo.InvariantCulture)
                                    : default(double?)
                            });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c10", DbType.Decimal)
                            {
                                Value = !String.IsNullOrEmpty(split[9])
                                    ? Convert.ToDouble(split[9], CultureInfo.InvariantCulture)
                                    : default(double?)
                            });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c11", DbType.Decimal)
                            {
                                Value = !String.IsNullOrEmpty(split[10])
                                    ? Convert.ToDouble(split[10], CultureInfo.InvariantCulture)
                                    : default(double?)
                            });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c12", DbType.Decimal)
                            {
                                Value = !String.IsNullOrEmpty(split[11])
                                    ? Convert.ToDouble(split[11], CultureInfo.InvariantCulture)
                                    : default(double?)
                            });
                            // The last field, the atomic number, is required and must be an
                            // integer.
                            createElementCommand.Parameters.Add(new SQLiteParameter("@c13", DbType.Int32) { Value = Convert.ToInt32(split[12]) });
                            createElementCommand.ExecuteNonQuery();
                        }
                    }
                }

                // Import channel spectra for mineral reference spectra and create spectrum properties
                using (var elementReader = new StreamReader(assembly.GetManifestResourceStream(
                    "Rendario.Applications.WelterenMineral.Database.Resources.TeneoBruker6MineralData_15kV.csv")))
                {
                    string line;
                    while ((line = elementReader.ReadLine()) != null)
                    {
                        var split = line.Split(new[] { ';' });
                        // Mineral rows need exactly 20 fields: 0 to 11 are spectrum columns, 12 is
                        // the mineral name and 13 to 19 feed the spectrum properties.
                        if (line.Length == 0 || split.Length != 20)
                            throw new InvalidDataException($"The mineral csv file doesn't contain the required " +
                                                           $"fields for migration.");
                        // The same generated Id is used for the insert, the existence check and
                        // every property row of this spectrum, so it is kept in a local.
                        var guidSpectraString = SQLiteHelper.GetNewGuid();
                        bool spectrumInserted;
                        using (var createElementCommand = c.CreateCommand())
                        {
                            // INSERT ... SELECT writes one row per mineral whose category sits at
                            // the 'Mineral Variety' level of the 'Dana classification' grouping
                            // and whose name equals @MineralName once trailing spaces are trimmed
                            // from both. If no mineral matches, nothing is inserted and no error
                            // is raised. LiveTime is always written as NULL.
                            createElementCommand.CommandText = string.Format($"INSERT INTO MineralReferenceSpectra (Id, SystemConfig_SEMModel, " +
                                                                             $"SystemConfig_XRayDetectorModel, SystemConfig_BeamVoltageKeV," +
                                                                             $" EnergyPerChannelKeV, ZeroPeakChannelOffset, ChannelCounts, RealTime, LiveTime," +
                                                                             $" CuCountRate, CalibrationAbs, SigmaAbs, SigmaLin, Mineral_id) " +
                                                                             $"SELECT {guidSpectraString}, @SEMModel, @XRayDetector, @BeamVoltageKeV, @EnergyPerChannelKeV, " +
                                                                             $"@ZeroPeakChannelOffset, " +
                                                                             $"@ChannelCounts, @RealTime, NULL, @CuCountRate, @CalibrationAbs, " +
                                                                             $"@SigmaAbs, @SigmaLin, m.id" +
                                                                             $" FROM mineral m" +
                                                                             $" JOIN mineralcategories mc ON m.id = mc.mineral_id" +
                                                                             $" JOIN category c ON mc.category_id = c.id" +
                                                                             $" WHERE level_id = (" +
                                                                             $"         SELECT id      " +
                                                                             $"         FROM groupinglevel      " +
                                                                             $"         WHERE name = 'Mineral Variety'" +
                                                                             $"         AND mineralgrouping_id = (      " +
                                                                             $"             SELECT id" +
                                                                             $"             FROM mineralgrouping            " +
                                                                             $"             WHERE name = 'Dana classification'))" +
                                                                             $" AND RTRIM(c.name) = RTRIM(@MineralName)");
                            createElementCommand.Parameters.Add(new SQLiteParameter("@SEMModel", DbType.String) { Value = split[0] });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@XRayDetector", DbType.String) { Value = split[1] });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@BeamVoltageKeV", DbType.Decimal) { Value = Convert.ToDouble(split[2], CultureInfo.InvariantCulture) });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@EnergyPerChannelKeV", DbType.Decimal) { Value = Convert.ToDouble(split[3], CultureInfo.InvariantCulture) });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@ZeroPeakChannelOffset", DbType.Int32) { Value = Convert.ToInt32(split[4]) });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@ChannelCounts", DbType.Binary) { Value = Convert.FromBase64String(split[5]) });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@RealTime", DbType.Decimal)
                            {
                                Value = !String.IsNullOrEmpty(split[6])
                                    ? Convert.ToDouble(split[6], CultureInfo.InvariantCulture)
                                    : default(double?)
                            });
                            // These four fields go through the helper, so an empty field becomes
                            // null.
                            createElementCommand.Parameters.Add(new SQLiteParameter("@CuCountRate", DbType.Decimal) { Value = ConvertStringToNullableDouble(split[8]) });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@CalibrationAbs", DbType.Decimal) { Value = ConvertStringToNullableDouble(split[9]) });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@SigmaAbs", DbType.Decimal) { Value = ConvertStringToNullableDouble(split[10]) });
                            createElementCommand.Parameters.Add(new SQLiteParameter("@SigmaLin", DbType.Decimal) { Value = ConvertStringToNullableDouble(split[11]) });
                            // Field 12 is matched against category names, not mineral ids.
                            createElementCommand.Parameters.Add(new SQLiteParameter("@MineralName", DbType.String) { Value = split[12] });
                            createElementCommand.ExecuteNonQuery();
                            // The command is reused with new text; the parameters still attached
                            // are not referenced by this query.
                            createElementCommand.CommandText = string.Format($"SELECT COUNT(*) FROM MineralReferenceSpectra WHERE Id = {guidSpectraString}");
                            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
                            // The flag is true only for a count of exactly one, so an unmatched
                            // name (count 0) and a name matching several minerals (count 2 or
                            // more) are both treated as not inserted.
                            spectrumInserted = (long)createElementCommand.ExecuteScalar() == 1;
                        }
                        // Properties are attached only when exactly one spectrum row exists for
                        // the Id; otherwise the line is skipped without any error.
                        if (!spectrumInserted) continue;

                        // Every imported mineral spectrum that reaches this point is flagged as
                        // certified with a fixed true value.
                        InsertSpectrumProperty(c, guidSpectraString, true, DbType.Boolean, "Certification");
                        // Acquisition date is plain text
                        InsertSpectrumProperty(c, guidSpectraString, split[13], DbType.String, "Acquisition date");
                        // Beam current
                        InsertSpectrumProperty(c, guidSpectraString, ConvertStringToNullableDouble(split[14]), DbType.Decimal,
                                "Beam current");
                        // Dead time
                        InsertSpectrumProperty(c, guidSpectraString, ConvertStringToNullableDouble(split[15]), DbType.Decimal,
                                "Dead time");
                        // Detector angle
                        InsertSpectrumProperty(c, guidSpectraString, ConvertStringToNullableDouble(split[16]), DbType.Decimal,
                            "Detector angle");
                        // Mn FWHM
                        InsertSpectrumProperty(c, guidSpectraString, ConvertStringToNullableDouble(split[17]), DbType.Decimal,
                            "Mn FWHM");
                        // Field 18 is stored as text under the "Title" descriptor.
                        InsertSpectrumProperty(c, guidSpectraString, split[18], DbType.String, "Title");
                        // Total counts
                        InsertSpectrumProperty(c, guidSpectraString, ConvertStringToNullableDouble(split[19]), DbType.Decimal,
                            "Total counts");
                    }
                }
            });
        }

        /// <summary>
        /// Maps null or empty text to null and otherwise parses with the invariant culture; for
        /// example, "" gives null and "12.5" gives 12.5, while unparsable text throws
        /// FormatException.
        /// </summary>
        private static double? ConvertStringToNullableDouble(string value)
        {
            return (!String.IsNullOrEmpty(value)
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture)
                : default(double?));
        }


        /// <summary>
        /// Adds one property value for a spectrum, choosing the value column from valueType:
        /// Decimal writes ValueDouble, Boolean writes ValueBoolean and String writes ValueText. The
        /// descriptor is looked up by name inside the insert, so a name with no matching
        /// propertydescriptor row inserts nothing, and a name with several matches inserts one row
        /// per match.
        /// </summary>
        static void InsertSpectrumProperty(IDbConnection connection, string spectrumGuidString, object value, DbType valueType, string descriptorName)
        {
            string fieldName = null;
            switch (valueType)
            {
                case DbType.Decimal:
                    fieldName = "ValueDouble";
                    break;
                case DbType.Boolean:
                    fieldName = "ValueBoolean";
                    break;
                case DbType.String:
                    fieldName = "ValueText";
                    break;
                default:
                    // Any other DbType fails this assertion; only the three supported types are
                    // passed in this file.
                    Trace.Assert(false, $"Spectrum Property does not support type "
                                        + $"{valueType.ToString()}");
                    break;
            }

            using (var createElementCommand = connection.CreateCommand())
            {
                // The new property Id and the spectrum Id are placed in the SQL text, while the
                // value and the descriptor name are bound as parameters.
                createElementCommand.CommandText = string.Format($"INSERT INTO SpectrumProperty (Id, {fieldName}, Spectrum_Id, PropertyDescriptor_Id)" +
                                                                 $"{Environment.NewLine}SELECT {SQLiteHelper.GetNewGuid()}, @c1, " +
                                                                 $"{spectrumGuidString}, d.Id" +
                                                                 $"{Environment.NewLine}FROM propertydescriptor d{Environment.NewLine}" +
                                                                 $"WHERE name = @c2");
                // The parameter takes the caller's DbType, so the type that chose the column also
                // governs how the value is bound.
                createElementCommand.Parameters.Add(new SQLiteParameter("@c1", valueType) { Value = value });
                createElementCommand.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = descriptorName });
                createElementCommand.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Rolling back is not supported; a down migration throws.
        /// </summary>
        public override void Down()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Clears the LiveTime of every stored mineral spectrum.
    /// </summary>
    [Migration(201603161434)]
    public class FixMineralLiveTimes : MreMigration
    {
        public override void Up()
        {
            // There is no WHERE clause, so every row in MineralReferenceSpectra is affected.
            Execute.Sql("UPDATE MineralReferenceSpectra SET LiveTime=null");
        }
        public override void Down()
        {
            // This update cannot be undone because the previous live times are not kept anywhere.
            throw new NotSupportedException();
        }

    }
}
