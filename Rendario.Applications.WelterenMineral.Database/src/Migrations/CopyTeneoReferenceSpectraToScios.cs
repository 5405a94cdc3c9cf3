/*
 * Duplicates reference spectra stored for one SEM model so that they also exist under other SEM
 * model names, limited to a single X-ray detector model. Up first rewrites a lowercase spelling of
 * that detector name in both spectra tables. It then walks the SEM name map and, for each pair,
 * copies element spectra and then mineral spectra. Element rows are copied column for column under
 * a new Id. Mineral rows are re-linked to minerals found through their variety category name and
 * take their spectrum properties with them. Source rows are always buffered into lists before any
 * insert, and the migration cannot be reverted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    /// <summary>
    /// The number given to Migration is the version FluentMigrator uses to order this migration and
    /// to record it as applied.
    /// </summary>
    [Migration(201709181521)]
    public class CopyTeneoReferenceSpectraToScios : MreMigration
    {
        /// <summary>
        /// Builds a lookup from each PropertyDescriptor Id to its Name, so that CopyMinerals can
        /// turn the descriptor Ids stored on SpectrumProperty rows into the names used as keys of
        /// PropertyDescriptorTypes. A repeated Id keeps the last name read. An empty table yields
        /// an empty map, and any later lookup in it then throws KeyNotFoundException.
        /// </summary>
        private Dictionary<Guid, string> GetPropertyDescriptorGuids(IDbConnection c, IDbTransaction t)
        {
            var propertyDescriptorNames = new Dictionary<Guid, string>();

            using (var command = c.CreateCommand())
            {
                command.Transaction = Transaction;

                command.CommandText = $"SELECT Name,Id FROM PropertyDescriptor";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The reads follow the SELECT column order: Name at position 0, Id at
                        // position 1.
                        var name = reader.GetString(0);
                        var guid = reader.GetGuid(1);
                        propertyDescriptorNames[guid] = name;
                    }
                }
            }
            return propertyDescriptorNames;
        }


        /// <summary>
        /// Keys are the SEM model names to create and values are the SEM model whose spectra are
        /// copied. One existing model may feed several keys: two keys here share one value, so that
        /// model's rows are duplicated twice, once under each new name. The enumeration order of
        /// this map decides the order in which Up makes the copies.
        /// </summary>
        private static readonly Dictionary<string, string> EquivalentSems = new Dictionary<string, string>
        {
            // [ "Scios" , "Quanta"] --> [ new_sem_name, existing_sem_name]
            ["Apreo"] = "Quanta FEG",
            ["Scios"] = "Teneo",
            ["Scios 2"] = "Teneo",
        };

        /// <summary>
        /// Tells which typed value column of SpectrumProperty holds each descriptor's value: Double
        /// means ValueDouble, String means ValueText and Boolean means ValueBoolean. Only these
        /// three types appear, and they are exactly the cases that the switch statements in
        /// CopyMinerals and InsertSpectrumProperty handle. A descriptor name absent from this map
        /// makes the indexer throw KeyNotFoundException, which stops the migration.
        /// </summary>
        private static readonly Dictionary<string, DbType> PropertyDescriptorTypes = new Dictionary<string, DbType>
        {
            ["Detector angle"] = DbType.Double,
            ["Mn FWHM"] = DbType.Double,
            ["Source"] = DbType.String,
            ["Certification"] = DbType.Boolean,
            ["Hardness"] = DbType.Double,
            ["Remarks"] = DbType.String,
            ["Acquisition date"] = DbType.String,
            ["Beam current"] = DbType.Double,
            ["Dead time"] = DbType.Double,
            ["Density"] = DbType.Double,
            ["Title"] = DbType.String,
            ["Total counts"] = DbType.Double,
            ["Unique ID"] = DbType.String,
            ["BSE"] = DbType.Double,
            ["CountRate"] = DbType.Double,
            ["SpectralMatch"] = DbType.Double,
        };

        /// <summary>
        /// In-memory copy of one source spectrum row. It is filled while the reader is open and
        /// used after the reader is closed to build the insert, so reads and writes never overlap
        /// on the connection.
        /// </summary>
        private class ReferenceSpectrumToBeMigrated
        {
            public Guid SpectrumGuidId { get; set; }

            public string Sem { get; set; }

            public string XrayDetector { get; set; }

            public double BeamVoltageKv { get; set; }

            public double EnergyPerChannelKv { get; set; }

            public int ZeroPeakChannelOffset { get; set; }

            /// <summary>
            /// Raw ChannelCounts blob, copied byte for byte into the new row without being parsed.
            /// </summary>
            public byte[] ChannelCountsBlob { get; set; }

            public double? RealTime { get; set; }
            public double? LiveTime { get; set; }
        }

        private class ElementSpectrumToBeMigrated : ReferenceSpectrumToBeMigrated
        {
            /// <summary>
            /// Read from position 13 of the SELECT * result in CopyElements and written back
            /// unchanged.
            /// </summary>
            public int AtomicNumber { get; set; }
        }

        private class MineralSpectrumToBeMigrated : ReferenceSpectrumToBeMigrated

        {
            public MineralSpectrumToBeMigrated()
            {
                // Created here because the setter is private, so code outside the class can add
                // entries but cannot replace the dictionary.
                SpectrumProperty = new Dictionary<string, object>();
            }

            /// <summary>
            /// Holds the Category name joined in by the first query, not a name from the mineral
            /// table; it is the value compared with RTRIM when target minerals are looked up.
            /// </summary>
            public string MineralName { get; set; }

            public Guid MineralId { get; set; }

            /// <summary>
            /// Keyed by descriptor name and holding whatever the reader getter chosen by
            /// PropertyDescriptorTypes returned. It is filled in the second pass of CopyMinerals
            /// and replayed onto each new spectrum.
            /// </summary>
            public Dictionary<string, object> SpectrumProperty { get; private set; }
        }


        /// <summary>
        /// Duplicates every element reference spectrum whose SEM model equals existingSem and whose
        /// detector model equals the fixed string, giving each copy a fresh Id and newSem as its
        /// SEM model. Reading finishes before inserting starts, so the reader is closed while the
        /// inserts run. The new rows carry newSem, so they cannot match this query. If no rows
        /// match, nothing is inserted.
        /// </summary>
        private void CopyElements(IDbConnection c, IDbTransaction t, string existingSem, string newSem)
        {
            // SELECT * is read by position below, so the table's column order must stay as
            // follows: Id, SEM, detector, beam voltage, energy per channel, zero-peak offset,
            // counts, real time, live time, four calibration columns at positions 9 to 12, and
            // atomic number at position 13.
            var selectCommandText =
                $"SELECT * " +
                $"From ElementReferenceSpectra " +
                $"WHERE SystemConfig_SEMModel = @ExistingSem " +
                $"AND SystemConfig_XRayDetectorModel = 'XFlash 6 Series'";


            var spectrumsToBeMigratedIntoRendario = new List<ElementSpectrumToBeMigrated>();

            using (var command = c.CreateCommand())
            {
                command.Transaction = Transaction;

                command.CommandText = selectCommandText;
                // The SEM model is bound as a parameter, while the detector name is a literal that
                // matches the case-corrected value written by the first step of Up.
                command.Parameters.Add(new SQLiteParameter("@ExistingSem", DbType.String) { Value = existingSem });
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var refSpectrum = new ElementSpectrumToBeMigrated
                        {
                            SpectrumGuidId = reader.GetGuid(0),
                            Sem = reader.GetString(1),
                            XrayDetector = reader.GetString(2),
                            BeamVoltageKv = reader.GetDouble(3),
                            EnergyPerChannelKv = reader.GetDouble(4),
                            ZeroPeakChannelOffset = reader.GetInt32(5),
                            ChannelCountsBlob = (byte[])reader.GetValue(6),
                            RealTime = reader.GetDouble(7),
                            LiveTime = reader.GetDouble(8),
                            AtomicNumber = reader.GetInt32(13),
                        };
                        spectrumsToBeMigratedIntoRendario.Add(refSpectrum);
                    }
                }
            }


            foreach (var r in spectrumsToBeMigratedIntoRendario)
            {
                using (var command = c.CreateCommand())
                {
                    command.Transaction = Transaction;

                    // The new Id comes from SQLiteHelper.GetNewGuid and is interpolated into the
                    // statement text rather than bound, so the string it produces must already be
                    // a valid SQL value. All other values are bound as parameters.
                    command.CommandText =
                        $"INSERT INTO ElementReferenceSpectra (Id, SystemConfig_SEMModel, SystemConfig_XRayDetectorModel, SystemConfig_BeamVoltageKeV, EnergyPerChannelKeV, ZeroPeakChannelOffset, ChannelCounts, RealTime, LiveTime, CuCountRate, CalibrationAbs, SigmaAbs, SigmaLin, AtomicNumber) " +
                        $"VALUES ({SQLiteHelper.GetNewGuid()}, @c1, @c2, @c3, @c4, @c5, @c6, @c7, @c8, @c9, @c10, @c11, @c12, @c13)";

                    command.Parameters.Add(new SQLiteParameter("@c1", DbType.String) { Value = newSem });
                    command.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = r.XrayDetector });
                    command.Parameters.Add(new SQLiteParameter("@c3", DbType.Decimal) { Value = r.BeamVoltageKv });
                    command.Parameters.Add(new SQLiteParameter("@c4", DbType.Decimal) { Value = r.EnergyPerChannelKv });
                    command.Parameters.Add(new SQLiteParameter("@c5", DbType.Int32) { Value = r.ZeroPeakChannelOffset });
                    command.Parameters.Add(new SQLiteParameter("@c6", DbType.Binary) { Value = r.ChannelCountsBlob });
                    command.Parameters.Add(new SQLiteParameter("@c7", DbType.Decimal) { Value = r.RealTime });
                    command.Parameters.Add(new SQLiteParameter("@c8", DbType.Decimal) { Value = r.LiveTime });
                    // CuCountRate, CalibrationAbs, SigmaAbs and SigmaLin are bound with null
                    // values instead of being copied from the source row, so a copy does not take
                    // over the source's calibration.
                    command.Parameters.Add(new SQLiteParameter("@c9", DbType.Decimal) { Value = null });
                    command.Parameters.Add(new SQLiteParameter("@c10", DbType.Decimal) { Value = null });
                    command.Parameters.Add(new SQLiteParameter("@c11", DbType.Decimal) { Value = null });
                    command.Parameters.Add(new SQLiteParameter("@c12", DbType.Decimal) { Value = null });
                    command.Parameters.Add(new SQLiteParameter("@c13", DbType.Int32) { Value = r.AtomicNumber });


                    command.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Duplicates the mineral reference spectra of existingSem under newSem in three passes.
        /// First it reads the matching spectra together with a category name of their mineral. Next
        /// it loads each spectrum's properties. Last, for each spectrum it inserts one copy per
        /// mineral variety whose category name matches and attaches the properties to that copy. A
        /// spectrum whose category name matches no variety produces no copy.
        /// </summary>
        private void CopyMinerals(IDbConnection c, IDbTransaction t, string existingSem, string newSem)
        {
            // Loaded once, before the loops, because every property row is resolved to a
            // descriptor name through this map.
            var propertyDescriptorNames = GetPropertyDescriptorGuids(c, t);

            // Columns are read by position: index 13 is the source Mineral_Id and index 14 is the
            // category Name. Because of the JOIN through MineralCategories, a mineral in several
            // categories yields one buffered entry per category, and a mineral with no category
            // yields none.
            var scanPropsCommandText =
                $"SELECT mrs.[Id]," +
                $"SystemConfig_SEMModel," +
                $"SystemConfig_XrayDetectorModel," +
                $"SystemConfig_BeamVoltageKeV," +
                $"EnergyPerChannelKeV," +
                $"ZeroPeakChannelOffset," +
                $"ChannelCounts," +
                $"RealTime," +
                $"LiveTime," +
                $"CuCountRate," +
                $"CalibrationAbs," +
                $"SigmaAbs," +
                $"SigmaLin," +
                $"mrs.[Mineral_Id]," +
                $"Name " +
                "FROM MineralReferenceSpectra mrs " +
                "JOIN MineralCategories mc on mrs.[Mineral_Id] = mc.[Mineral_Id] " +
                "JOIN Category c ON mc.[Category_Id] = c.[Id] " +
                $"WHERE SystemConfig_SEMModel = @ExistingSem " +
                $" AND SystemConfig_XRayDetectorModel = 'XFlash 6 Series'";

            var spectrumsToBeMigratedIntoRendario = new List<MineralSpectrumToBeMigrated>();

            using (var command = c.CreateCommand())
            {
                command.Transaction = Transaction;

                command.CommandText = scanPropsCommandText;
                command.Parameters.Add(new SQLiteParameter("@ExistingSem", DbType.String) { Value = existingSem });
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var refSpectrum = new MineralSpectrumToBeMigrated
                        {
                            SpectrumGuidId = reader.GetGuid(0),
                            Sem = reader.GetString(1),
                            XrayDetector = reader.GetString(2),
                            BeamVoltageKv = reader.GetDouble(3),
                            EnergyPerChannelKv = reader.GetDouble(4),
                            ZeroPeakChannelOffset = reader.GetInt32(5),
                            ChannelCountsBlob = (byte[])reader.GetValue(6),
                            RealTime = reader.GetNullableDouble(7),
                            LiveTime = reader.GetNullableDouble(8),
                            MineralId = reader.GetGuid(13),
                            MineralName = reader.GetString(14),
                        };
                        spectrumsToBeMigratedIntoRendario.Add(refSpectrum);
                    }
                }
            }


            using (var command = c.CreateCommand())
            {

                // One command object serves every spectrum; each pass reruns the same text with
                // that spectrum's Id bound to @Id.
                var specPropCommandText = String.Format(
                        $"SELECT PropertyDescriptor_Id,ValueDouble,ValueText,ValueBoolean,Spectrum_Id FROM SpectrumProperty WHERE Spectrum_Id=@Id");

                foreach (var r in spectrumsToBeMigratedIntoRendario)
                {
                    command.Transaction = Transaction;
                    command.CommandText = specPropCommandText;
                    command.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = r.SpectrumGuidId });

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {

                            var propDescriptorGuid = reader.GetGuid(0);
                            // Both lookups throw KeyNotFoundException, aborting the migration,
                            // when a descriptor Id is missing from PropertyDescriptor or a name is
                            // missing from PropertyDescriptorTypes.
                            var descriptorName = propertyDescriptorNames[propDescriptorGuid];
                            var descriptorType = PropertyDescriptorTypes[descriptorName];
                            object descriptorValue;

                            // The descriptor's declared type picks the single value column to
                            // read. For example, a Double descriptor reads ValueDouble at index 1
                            // and ignores ValueText and ValueBoolean on that row. The default
                            // branch is not reached with the present map, which holds only these
                            // three types.
                            switch (descriptorType)
                            {
                                case DbType.Double:
                                    descriptorValue = reader.GetNullableDouble(1);
                                    break;
                                case DbType.String:
                                    descriptorValue = reader.GetNullableString(2);
                                    break;
                                case DbType.Boolean:
                                    descriptorValue = reader.GetNullableBool(3);
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            // Indexer assignment, so a second row for the same descriptor on one
                            // spectrum overwrites the first.
                            r.SpectrumProperty[descriptorName] = descriptorValue;
                        }
                    }
                }
            }

            foreach (var r in spectrumsToBeMigratedIntoRendario)
            {
                // Holds the Ids of the target minerals that this spectrum will be copied to.
                var guidOfMineralVarietiesInRendarioThatMatchSpecDatabaseMineral = new List<Guid>();
                using (var command = c.CreateCommand())
                {
                    command.Transaction = Transaction;

                    // Selects minerals with a category at the 'Mineral Variety' level of the 'Dana
                    // classification' grouping whose name equals the spectrum's category name once
                    // trailing spaces are trimmed on both sides. For example, a stored name 'X  '
                    // matches a category named 'X'. Zero matches skip the spectrum, and several
                    // matches give several copies.
                    command.CommandText =
                        "SELECT m.id\r\n                                      " +
                        "FROM mineral m\r\n                                      " +
                        "JOIN mineralcategories mc ON m.id = mc.mineral_id\r\n                                      " +
                        "JOIN category c ON mc.category_id = c.id\r\n                                      " +
                        "WHERE level_id = (\r\n                                              " +
                        "SELECT id      \r\n                                              FROM groupinglevel      \r\n                                              " +
                        "WHERE name = 'Mineral Variety'" +
                        "\r\n                                              AND mineralgrouping_id = (      " +
                        "\r\n                                                  SELECT id" +
                        "\r\n                                                  FROM mineralgrouping            \r\n                                                  " +
                        "WHERE name = 'Dana classification'))" +
                        "\r\n                                      " +
                        "AND RTRIM(c.name) = RTRIM(@MineralName)";

                    command.Parameters.Add(new SQLiteParameter("@MineralName", DbType.String) { Value = r.MineralName });

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var id = reader.GetGuid(0);
                            guidOfMineralVarietiesInRendarioThatMatchSpecDatabaseMineral.Add(id);
                        }
                    }
                }

                // Each target mineral gets its own copy of the spectrum, with a new Id and its own
                // set of properties.
                foreach (var rendarioMineralGuid in guidOfMineralVarietiesInRendarioThatMatchSpecDatabaseMineral)
                {

                    // Generated once per target, so that the insert and the count below refer to
                    // the same Id.
                    var newMineralSpectrumGuid = SQLiteHelper.GetNewGuid();
                    using (var command = c.CreateCommand())
                    {
                        command.Transaction = Transaction;

                        // INSERT ... SELECT repeats the variety filter and pins m.Id to the
                        // target. Mineral_id therefore comes from m.Id, and the statement writes
                        // one row for each join match that mineral still has.
                        command.CommandText =
                            $"INSERT INTO MineralReferenceSpectra (Id, SystemConfig_SEMModel, SystemConfig_XRayDetectorModel, SystemConfig_BeamVoltageKeV, EnergyPerChannelKeV, ZeroPeakChannelOffset, ChannelCounts, RealTime, LiveTime, CuCountRate, CalibrationAbs, SigmaAbs, SigmaLin, Mineral_id) \r\n                                      " +
                            $"SELECT {newMineralSpectrumGuid}, @SEMModel, @XRayDetector, @BeamVoltageKeV, @EnergyPerChannelKeV, @ZeroPeakChannelOffset, @ChannelCounts, @RealTime, NULL, @CuCountRate, @CalibrationAbs, @SigmaAbs, @SigmaLin, m.Id\r\n                                      " +
                            "FROM mineral m\r\n                                      " +
                            "JOIN mineralcategories mc ON m.id = mc.mineral_id\r\n                                      " +
                            "JOIN category c ON mc.category_id = c.id\r\n                                      " +
                            "WHERE level_id = (\r\n                                              " +
                            "SELECT id      \r\n                                              FROM groupinglevel      \r\n                                              " +
                            "WHERE name = 'Mineral Variety'" +
                            "\r\n                                              AND mineralgrouping_id = (      " +
                            "\r\n                                                  SELECT id" +
                            "\r\n                                                  FROM mineralgrouping            \r\n                                                  " +
                            "WHERE name = 'Dana classification'))" +
                            "\r\n                                      " +
                            "AND RTRIM(c.name) = RTRIM(@MineralName)" +
                            "\r\n                                      " +
                            "AND m.Id=@MineralGuid";

                        command.Parameters.Add(new SQLiteParameter("@SEMModel", DbType.String) { Value = newSem });
                        command.Parameters.Add(new SQLiteParameter("@XRayDetector", DbType.String) { Value = r.XrayDetector });
                        command.Parameters.Add(new SQLiteParameter("@BeamVoltageKeV", DbType.Decimal) { Value = r.BeamVoltageKv });
                        command.Parameters.Add(new SQLiteParameter("@EnergyPerChannelKeV", DbType.Decimal) { Value = r.EnergyPerChannelKv });
                        command.Parameters.Add(new SQLiteParameter("@ZeroPeakChannelOffset", DbType.Int32) { Value = r.ZeroPeakChannelOffset });
                        command.Parameters.Add(new SQLiteParameter("@ChannelCounts", DbType.Binary) { Value = r.ChannelCountsBlob });
                        command.Parameters.Add(new SQLiteParameter("@RealTime", DbType.Decimal) { Value = r.RealTime });
                        command.Parameters.Add(new SQLiteParameter("@LiveTime", DbType.Decimal) { Value = r.LiveTime });
                        command.Parameters.Add(new SQLiteParameter("@CuCountRate", DbType.Decimal) { Value = null });
                        command.Parameters.Add(new SQLiteParameter("@CalibrationAbs", DbType.Decimal) { Value = null });
                        command.Parameters.Add(new SQLiteParameter("@SigmaAbs", DbType.Decimal) { Value = null });
                        command.Parameters.Add(new SQLiteParameter("@SigmaLin", DbType.Decimal) { Value = null });
                        command.Parameters.Add(new SQLiteParameter("@MineralName", DbType.String) { Value = r.MineralName});
                        command.Parameters.Add(new SQLiteParameter("@MineralGuid", DbType.Guid) { Value = rendarioMineralGuid });

                        command.ExecuteNonQuery();

                        // The same command is reused with new text to count the rows carrying the
                        // new Id. Properties are attached only when exactly one such row exists,
                        // so an insert that wrote nothing gets no SpectrumProperty rows.
                        command.CommandText = $"SELECT COUNT(*) FROM MineralReferenceSpectra WHERE Id = {newMineralSpectrumGuid}";
                        var count = (Int64)command.ExecuteScalar();
                        if (count == 1)
                        {
                            foreach (var p in r.SpectrumProperty)
                            {
                                var descriptorName = p.Key;
                                var value = p.Value;
                                var descriptorType = PropertyDescriptorTypes[descriptorName];

                                // Each property is written against the new spectrum Id, and
                                // InsertSpectrumProperty looks its descriptor up by name again.
                                InsertSpectrumProperty(c, newMineralSpectrumGuid, value, descriptorType, descriptorName);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Inserts one SpectrumProperty row whose value goes into the column matching valueType and
        /// whose PropertyDescriptor_Id is found from descriptorName through INSERT ... SELECT. If
        /// no descriptor has that name, nothing is inserted; if several do, one row is inserted per
        /// match. spectrumGuidString is interpolated into the text exactly as
        /// SQLiteHelper.GetNewGuid produced it.
        /// </summary>
        private static void InsertSpectrumProperty(IDbConnection connection, string spectrumGuidString, object value, DbType valueType, string descriptorName)
        {
            string typeColumnName = null;
            switch (valueType)
            {
                case DbType.Double:
                    typeColumnName = "ValueDouble";
                    break;
                case DbType.String:
                    typeColumnName = "ValueText";
                    break;
                case DbType.Boolean:
                    typeColumnName = "ValueBoolean";
                    break;
                default:
                    // CopyMinerals only ever passes one of the three types from
                    // PropertyDescriptorTypes, so this branch is not reached from there.
                    Trace.Assert(false, string.Format("Spectrum Property does not support type", valueType.ToString()));
                    break;
            }

            using (var command = connection.CreateCommand())
            {

                command.CommandText =
                    $"INSERT INTO SpectrumProperty (Id, {typeColumnName}, Spectrum_Id, PropertyDescriptor_Id)\r\n" +
                    $"                      " +
                    $"SELECT {SQLiteHelper.GetNewGuid()}, @c1, {spectrumGuidString}, d.Id\r\n" +
                    $"                      FROM propertydescriptor d\r\n" +
                    $"                      WHERE name = @c2";


                // The value is bound with valueType, the same type that chose the target column
                // above.
                command.Parameters.Add(new SQLiteParameter("@c1", valueType) { Value = value });
                command.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = descriptorName });
                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Rewrites the detector model whose last word is lowercase to the capitalized form in both
        /// reference spectra tables, so the '=' filters on the capitalized string in CopyElements
        /// and CopyMinerals also pick up those rows. Rows already spelled that way are left alone,
        /// and a database without the lowercase spelling sees zero updates.
        /// </summary>
        private void FixBrukerXFlash6SeriesCaseMismatch(IDbConnection c, IDbTransaction t)
        {
            var updateElementTableUpdateCommandText =
            $"UPDATE ElementReferenceSpectra " +
            $"SET SystemConfig_XRayDetectorModel=\"XFlash 6 Series\" " +
            $"WHERE SystemConfig_XRayDetectorModel=\"XFlash 6 series\"";


            var updateMineralTableUpdateCommandText =
            $"UPDATE MineralReferenceSpectra " +
            $"SET SystemConfig_XRayDetectorModel=\"XFlash 6 Series\" " +
            $"WHERE SystemConfig_XRayDetectorModel=\"XFlash 6 series\"";


            using (var command = c.CreateCommand())
            {
                command.Transaction = Transaction;

                // One command runs both updates, the element table first and then the mineral
                // table, before any copying begins.
                command.CommandText = updateElementTableUpdateCommandText;
                command.ExecuteNonQuery();

                command.CommandText = updateMineralTableUpdateCommandText;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// All work runs inside Execute.WithConnection, which hands the lambda the connection and
        /// transaction. The case fix must come first because both copy steps filter on the
        /// corrected detector string.
        /// </summary>
        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                FixBrukerXFlash6SeriesCaseMismatch(c, t);


                // For each pair, elements are copied before minerals. CopyMinerals reads and
                // writes only mineral, category and property tables, so this order only changes
                // the order of the inserts.
                foreach (var kvp in EquivalentSems)
                {
                    var existingSem = kvp.Value; //"Quanta"
                    var newSem = kvp.Key; //"Scios" or "Apreo"

                    CopyElements(c, t, existingSem, newSem);
                    CopyMinerals(c, t, existingSem, newSem);
                }
            });
        }

        /// <summary>
        /// Throwing here means FluentMigrator cannot roll this version back. The copies get fresh
        /// Ids, and nothing in the inserted rows marks them as copies.
        /// </summary>
        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
