/*
 * Copies the element and mineral reference spectra recorded for the "Quattro" SEM with an 'XFlash
 * 6 Series' detector, so that each SEM named in EquivalentSems gets its own set. Up walks the
 * EquivalentSems pairs and runs CopyElements and then CopyMinerals for each pair, all inside the
 * connection and transaction that FluentMigrator supplies. Each copy method first reads every
 * source row into memory and only then inserts. CopyMinerals also buffers each spectrum's
 * SpectrumProperty rows, using the descriptor Id-to-name map and the PropertyDescriptorTypes table
 * to pick a value column. It re-creates those properties through InsertSpectrumProperty for each
 * new mineral spectrum row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Rendario.Applications.WelterenMineral.BasicTypes.Hardware;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202008061400)]
    public class _202008061400_CopyQuattroReferenceSpectraToNewSems : MreMigration
    {
        /// <summary>
        /// Maps each new SEM name to the existing SEM whose spectra it receives. Several keys can
        /// share one source, and every pass reads from the source SEM again. Rows written for an
        /// earlier key carry that key's SEM name, so the source query never picks them up.
        /// </summary>
        private static readonly Dictionary<string, string> EquivalentSems = new Dictionary<string, string>
        {
            {DeviceNameMangler.GetSemName("Prisma"), "Quattro"},
            {DeviceNameMangler.GetSemName("Apreo 2"), "Quattro"},
        };
        
        /// <summary>
        /// Gives the value type of every property descriptor name that CopyMinerals can meet. A
        /// source property whose descriptor name is missing here makes the dictionary lookup throw,
        /// which aborts the migration.
        /// </summary>
        private static readonly Dictionary<string, DbType> PropertyDescriptorTypes =
            new Dictionary<string, DbType>
            {
                {"Detector angle", DbType.Double},
                {"Mn FWHM", DbType.Double},
                {"Source", DbType.String},
                {"Certification", DbType.Boolean},
                {"Hardness", DbType.Double},
                {"Remarks", DbType.String},
                {"Acquisition date", DbType.String},
                {"Beam current", DbType.Double},
                {"Dead time", DbType.Double},
                {"Density", DbType.Double},
                {"Title", DbType.String},
                {"Total counts", DbType.Double},
                {"Unique ID", DbType.String},
                {"BSE", DbType.Double},
                {"CountRate", DbType.Double},
                {"SpectralMatch", DbType.Double}
            };

        /// <summary>
        /// Builds a map from PropertyDescriptor Id to Name. If an Id occurs twice, the last row
        /// read wins.
        /// </summary>
        private Dictionary<Guid, string> GetPropertyDescriptorGuids(IDbConnection c, IDbTransaction t)
        {
            var result = new Dictionary<Guid, string>();
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = Transaction;
                cmd.CommandText = "SELECT Name,Id FROM PropertyDescriptor";

                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var descriptorName = r.GetString(0);
                        var guid = r.GetGuid(1);
                        result[guid] = descriptorName;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Holds one source spectrum row in memory between the read pass and the insert pass. The
        /// reader is closed before any insert runs.
        /// </summary>
        private class ReferenceSpectrumToBeMigrated
        {
            public Guid SpectrumGuidId { get; set; }
            public string Sem { get; set; }
            public string XrayDetector { get; set; }
            public double BeamVoltageKv { get; set; }
            public double EnergyPerChannelKev { get; set; }
            public int ZeroPeakChannelOffset { get; set; }
            public byte[] ChannelCountsBlob { get; set; }
            /// <summary>
            /// The three times are nullable because CopyMinerals reads them with the nullable
            /// getters. MnFWHMKv is filled only for minerals.
            /// </summary>
            public double? RealTime { get; set; }
            public double? LiveTime { get; set; }
            public double? ZeroPeakEnergyOffsetKeV { get; set; }
            public double? MnFWHMKv { get; set; }
        }

        /// <summary>
        /// Adds the atomic number that identifies an element spectrum.
        /// </summary>
        private class ElementSpectrumToBeMigrated : ReferenceSpectrumToBeMigrated
        {
            public int AtomicNumber { get; set; }
        }

        /// <summary>
        /// Adds the mineral name from the joined category row, which is used to find target
        /// minerals, plus the spectrum's properties keyed by descriptor name.
        /// </summary>
        private class MineralSpectrumToBeMigrated : ReferenceSpectrumToBeMigrated
        {
            public MineralSpectrumToBeMigrated()
            {
                SpectrumProperty = new Dictionary<string, object>();
            }
            public string MineralName { get; set; }
            public Guid MineralId { get; set; }
            public Dictionary<string, object> SpectrumProperty { get; private set; }
        }
        
        /// <summary>
        /// Duplicates every element spectrum of existingSem with the 'XFlash 6 Series' detector
        /// under newSem. Each copy gets a new Id and the same detector, voltage, calibration,
        /// counts, times and atomic number.
        /// </summary>
        private void CopyElements(IDbConnection c, IDbTransaction t, string existingSem, string newSem)
        {
            string elementQuery =
                "SELECT * From ElementReferenceSpectra WHERE SystemConfig_SEMModel = @ExistingSem AND SystemConfig_XRayDetectorModel = 'XFlash 6 Series'";

            var columns = new List<ElementSpectrumToBeMigrated>();

            using (var cmdElements = c.CreateCommand())
            {
                cmdElements.Transaction = Transaction;
                cmdElements.CommandText = elementQuery;
                cmdElements.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@ExistingSem", DbType.String) { Value = existingSem });

                // Columns are read by position, so the index values depend on the table's column
                // order under SELECT *. Columns 9, 11 and 12 are skipped.
                using (var r = cmdElements.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var element = new ElementSpectrumToBeMigrated
                        {
                            SpectrumGuidId = r.GetGuid(0),
                            Sem = r.GetString(1),
                            XrayDetector = r.GetString(2),
                            BeamVoltageKv = r.GetDouble(3),
                            EnergyPerChannelKev = r.GetDouble(4),
                            ZeroPeakChannelOffset = r.GetInt32(5),
                            ChannelCountsBlob = (byte[])r.GetValue(6),
                            RealTime = r.GetDouble(7),
                            LiveTime = r.GetDouble(8),
                            ZeroPeakEnergyOffsetKeV = r.GetDouble(10),
                            AtomicNumber = r.GetInt32(13)
                        };
                        columns.Add(element);
                    }
                }
            }

            // Inserts run only after the reader is disposed, so no reader is open on the
            // connection while the table is written.
            foreach (var spectrum in columns)
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = Transaction;

                    // The string from SQLiteHelper.GetNewGuid() is spliced into the SQL text
                    // rather than bound, so it must be valid SQL at that spot. MnFWHMKv is never
                    // read for elements, so @c11 carries the property's null default.
                    cmd.CommandText =
                        $@"INSERT INTO ElementReferenceSpectra (Id, SystemConfig_SEMModel, SystemConfig_XRayDetectorModel, SystemConfig_BeamVoltageKeV, EnergyPerChannelKeV, ZeroPeakChannelOffset, ChannelCounts, RealTime, LiveTime, ZeroPeakEnergyOffsetKeV, AtomicNumber, MnFWHMKv) VALUES ({SQLiteHelper.GetNewGuid()}, @c1, @c2, @c3, @c4, @c5, @c6, @c7, @c8, @c9, @c10, @c11)";

                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c1", DbType.String) { Value = newSem });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c2", DbType.String) { Value = spectrum.XrayDetector });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c3", DbType.Decimal) { Value = spectrum.BeamVoltageKv });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c4", DbType.Decimal) { Value = spectrum.EnergyPerChannelKev });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c5", DbType.Int32) { Value = spectrum.ZeroPeakChannelOffset });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c6", DbType.Binary) { Value = spectrum.ChannelCountsBlob });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c7", DbType.Decimal) { Value = spectrum.RealTime });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c8", DbType.Decimal) { Value = spectrum.LiveTime });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c9", DbType.Decimal) { Value = spectrum.ZeroPeakEnergyOffsetKeV });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c10", DbType.Int32) { Value = spectrum.AtomicNumber });
                    cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c11", DbType.Int32) { Value = spectrum.MnFWHMKv });

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Duplicates the mineral spectra of existingSem with the 'XFlash 6 Series' detector under
        /// newSem, together with their spectrum properties. Each copy is attached to every mineral
        /// whose category name matches at the 'Mineral Variety' level of the 'Dana classification'
        /// grouping.
        /// </summary>
        private void CopyMinerals(IDbConnection c, IDbTransaction t, string existingSem, string newSem)
        {
            Dictionary<Guid, string> descriptorLookup = GetPropertyDescriptorGuids(c,t);
            
            // The join yields one row per category linked to the spectrum's mineral. A spectrum
            // whose mineral sits in several categories is therefore read once per category, each
            // time with that row's category name.
            string mineralQuery =
                @"SELECT * FROM MineralReferenceSpectra mrs JOIN MineralCategories mc on mrs.[Mineral_Id] = mc.[Mineral_Id]JOIN Category c ON mc.[Category_Id] = c.[Id]WHERE SystemConfig_SEMModel = @ExistingSem  AND SystemConfig_XRayDetectorModel = 'XFlash 6 Series'";

            var columns = new List<MineralSpectrumToBeMigrated>();

            using (var cmdMinerals = c.CreateCommand())
            {
                cmdMinerals.Transaction = Transaction;
                cmdMinerals.CommandText = mineralQuery;
                cmdMinerals.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@ExistingSem", DbType.String) { Value = existingSem });

                // SELECT * over three joined tables makes the positions depend on the column order
                // of all three. Index 18 is taken as the mineral name, and 13 and 14 as the
                // mineral Id and MnFWHMKv.
                using (var r = cmdMinerals.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var mineral = new MineralSpectrumToBeMigrated
                        {
                            SpectrumGuidId = r.GetGuid(0),
                            Sem = r.GetString(1),
                            XrayDetector = r.GetString(2),
                            BeamVoltageKv = r.GetDouble(3),
                            EnergyPerChannelKev = r.GetDouble(4),
                            ZeroPeakChannelOffset = r.GetInt32(5),
                            ChannelCountsBlob = (byte[])r.GetValue(6),
                            RealTime = r.GetNullableDouble(7),
                            LiveTime = r.GetNullableDouble(8),
                            ZeroPeakEnergyOffsetKeV = r.GetDouble(10),
                            MineralId = r.GetGuid(13),
                            MnFWHMKv = r.GetNullableDouble(14),
                            MineralName = r.GetString(18)
                        };
                        
                        columns.Add(mineral);
                    }
                }
            }

            
            // One command object is reused for every spectrum. Its transaction, text and @Id value
            // are set inside the loop before each query.
            using (var cmdProps = c.CreateCommand())
            {
                string propertyQuery =
                    $@"SELECT PropertyDescriptor_Id,ValueDouble,ValueText,ValueBoolean,Spectrum_Id FROM SpectrumProperty WHERE Spectrum_Id=@Id";
                
                foreach (MineralSpectrumToBeMigrated spectrum in columns)
                {
                    cmdProps.Transaction = Transaction;
                    cmdProps.CommandText = propertyQuery;
                    cmdProps.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@Id", DbType.Guid) { Value = spectrum.SpectrumGuidId });
                    using (var r2 = cmdProps.ExecuteReader())
                    {
                        while (r2.Read())
                        {
                            // The descriptor Id is resolved to a name, and the name to a type.
                            // Either lookup throws if the Id or name is unknown, which stops the
                            // migration.
                            var propertyDescriptorId = r2.GetGuid(0);
                            var propertyName = descriptorLookup[propertyDescriptorId];
                            DbType type = PropertyDescriptorTypes[propertyName];

                            object value;
                            // The descriptor's type picks which of the three value columns holds
                            // the value. For example, "Hardness" maps to Double, so ValueDouble at
                            // index 1 is read. Only a type added to PropertyDescriptorTypes beyond
                            // these three reaches the default branch.
                            switch (type)
                            {
                                case DbType.Double:
                                    value = r2.GetNullableDouble(1);
                                    break;
                                case DbType.String:
                                    value = r2.GetNullableString(2);
                                    break;
                                case DbType.Boolean:
                                    value = r2.GetNullableBool(3);
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            
                            // Keyed by name, so a second property with the same descriptor on one
                            // spectrum replaces the first.
                            spectrum.SpectrumProperty[propertyName] = value;
                        }
                    }
                }
            }

            // For each buffered spectrum, first collect the Ids of all minerals it should be
            // copied to, then insert one copy per Id.
            foreach (var spectrum in columns)
            {
                var mineralIds = new List<Guid>();
                using (var cmdFindMineralId = c.CreateCommand())
                {
                    cmdFindMineralId.Transaction = Transaction;
                    // RTRIM on both sides ignores trailing blanks. For example, a category named
                    // "Quartz " matches a spectrum whose name is "Quartz". A name shared by
                    // several minerals yields several Ids, and the original mineral is among them.
                    cmdFindMineralId.CommandText = 
                        @"SELECT m.id
                                      FROM mineral m
                                      JOIN mineralcategories mc ON m.id = mc.mineral_id
                                      JOIN category c ON mc.category_id = c.id
                                      WHERE level_id = (
                                              SELECT id      
                                              FROM groupinglevel      
                                              WHERE name = 'Mineral Variety'
                                              AND mineralgrouping_id = (      
                                                  SELECT id
                                                  FROM mineralgrouping            
                                                  WHERE name = 'Dana classification'))
                                      AND RTRIM(c.name) = RTRIM(@MineralName)";
                    
                    cmdFindMineralId.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@MineralName", DbType.String) { Value = spectrum.MineralName });
                    
                    using (var r = cmdFindMineralId.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            Guid id = r.GetGuid(0);
                            mineralIds.Add(id);
                        }
                    }
                }

                foreach (var mineralId in mineralIds)
                {
                    // The new spectrum Id is kept as a string so the same value can be reused in
                    // the count check and in every property insert.
                    string spectrumGuid = SQLiteHelper.GetNewGuid();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = Transaction;

                        // INSERT ... SELECT repeats the lookup filters with m.Id fixed to the
                        // current mineral. If no row matches at insert time, nothing is written.
                        // LiveTime is written as the literal NULL, so the bound @LiveTime value is
                        // not used.
                        cmd.CommandText =
                            $@"INSERT INTO MineralReferenceSpectra  
                                            (Id, 
                                            SystemConfig_SEMModel, 
                                            SystemConfig_XRayDetectorModel, 
                                            SystemConfig_BeamVoltageKeV, 
                                            EnergyPerChannelKeV, 
                                            ZeroPeakChannelOffset, 
                                            ChannelCounts, 
                                            RealTime, 
                                            LiveTime, 
                                            ZeroPeakEnergyOffsetKeV, 
                                            Mineral_id,
                                            MnFWHMKv) 
                                    SELECT  {spectrumGuid}, 
                                            @SEMModel, 
                                            @XRayDetector, 
                                            @BeamVoltageKeV, 
                                            @EnergyPerChannelKeV, 
                                            @ZeroPeakChannelOffset, 
                                            @ChannelCounts, 
                                            @RealTime, 
                                            NULL, 
                                            @ZeroPeakEnergyOffsetKeV, 
                                            m.Id,
                                            @MnFWHMKv
                                    FROM mineral m
                                    JOIN mineralcategories mc ON m.id = mc.mineral_id
                                    JOIN category c ON mc.category_id = c.id
                                    WHERE level_id = (
                                            SELECT id      
                                            FROM groupinglevel      
                                            WHERE name = 'Mineral Variety'
                                            AND mineralgrouping_id = (      
                                                SELECT id
                                                FROM mineralgrouping            
                                                WHERE name = 'Dana classification'))
                                    AND RTRIM(c.name) = RTRIM(@MineralName)
                                    AND m.Id=@MineralGuid";

                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@SEMModel", DbType.String) { Value = newSem });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@XRayDetector", DbType.String) { Value = spectrum.XrayDetector });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@BeamVoltageKeV", DbType.Decimal) { Value = spectrum.BeamVoltageKv });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@EnergyPerChannelKeV", DbType.Decimal) { Value = spectrum.EnergyPerChannelKev });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@ZeroPeakChannelOffset", DbType.Int32) { Value = spectrum.ZeroPeakChannelOffset });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@ChannelCounts", DbType.Binary) { Value = spectrum.ChannelCountsBlob });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@RealTime", DbType.Decimal) { Value = spectrum.RealTime });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@LiveTime", DbType.Decimal) { Value = spectrum.LiveTime });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@ZeroPeakEnergyOffsetKeV", DbType.Decimal) { Value = spectrum.ZeroPeakEnergyOffsetKeV });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@MineralName", DbType.String) { Value = spectrum.MineralName });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@MineralGuid", DbType.Guid) { Value = mineralId });
                        cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@MnFWHMKv", DbType.Double) { Value = spectrum.MnFWHMKv });

                        cmd.ExecuteNonQuery();

                        // The same command is reused with new text. The count shows how many rows
                        // now have the new Id, and zero means the INSERT ... SELECT matched
                        // nothing.
                        cmd.CommandText = $"SELECT COUNT(*) FROM MineralReferenceSpectra WHERE Id = {spectrumGuid}";
                        long count = (long) cmd.ExecuteScalar();

                        // Properties are copied only when exactly one spectrum row carries the new
                        // Id. With zero rows or more than one, the spectrum keeps no properties.
                        if (count == 1)
                        {
                            foreach (KeyValuePair<string, object> stringObjectPair in spectrum.SpectrumProperty)
                            {
                                string name = stringObjectPair.Key;
                                object value = stringObjectPair.Value;
                                var dbType = PropertyDescriptorTypes[name];
                                InsertSpectrumProperty(c, spectrumGuid, value, dbType, name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one SpectrumProperty row for the spectrum whose Id text is spectrumGuidString, with
        /// the value stored in the column that matches valueType. The descriptor Id is looked up by
        /// name inside the INSERT.
        /// </summary>
        private static void InsertSpectrumProperty(IDbConnection connection, string spectrumGuidString, object value, DbType valueType, string descriptorName)
        {
            string column = null;
            // String is handled in the default branch. Any type other than Double, Boolean or
            // String fails the assertion, and column is left as null.
            switch (valueType)
            {
                case DbType.Double:
                    column = "ValueDouble";
                    break;
                case DbType.Boolean:
                    column = "ValueBoolean";
                    break;
                default:
                    if (valueType == DbType.String)
                    {
                        column = "ValueText";
                    }
                    else
                    {
                        Trace.Assert(false, $"Spectrum Property does not support type");
                    }

                    break;
            }

            using (var cmd = connection.CreateCommand())
            {
                // The descriptor is found by name in the SELECT. No matching descriptor means no
                // row is inserted, and several matches insert one row each. Both Ids are spliced
                // into the text, while the value and name are bound.
                cmd.CommandText = $@"INSERT INTO SpectrumProperty (Id, {column}, Spectrum_Id, PropertyDescriptor_Id)
                      SELECT {SQLiteHelper.GetNewGuid()}, @c1, {spectrumGuidString}, d.Id
                      FROM propertydescriptor d
                      WHERE name = @c2";

                // The parameter takes valueType, so it has the same type as the column chosen
                // above.
                cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c1", valueType) { Value = value });
                cmd.Parameters.Add(new System.Data.SQLite.SQLiteParameter("@c2", DbType.String) { Value = descriptorName });

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs every copy inside the single connection and transaction passed by
        /// Execute.WithConnection. Elements are copied before minerals for each SEM pair.
        /// </summary>
        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                foreach (KeyValuePair<string, string> keyValuePair in EquivalentSems)
                {
                    // Value is the SEM already in the database and Key is the SEM that receives
                    // the copies.
                    string existingSem = keyValuePair.Value;
                    string newSem = keyValuePair.Key;

                    CopyElements(c, t, existingSem, newSem);
                    CopyMinerals(c, t, existingSem, newSem);
                }
            });
        }

        /// <summary>
        /// This migration has no reverse step: running Down always throws, so the copied rows
        /// cannot be removed through it.
        /// </summary>
        public override void Down()
        {
            throw new NotSupportedException();
        }
    }
}
