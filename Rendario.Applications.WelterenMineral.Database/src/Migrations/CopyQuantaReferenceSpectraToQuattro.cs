/*
 * Copies the reference spectra recorded for one SEM model so that a second SEM model, listed as
 * equivalent, gets its own copies, all within the migration's connection and transaction. Up first
 * normalises the capitalisation of one detector model string in both spectrum tables, because the
 * copy queries match that string exactly. Then, for each pair in EquivalentSems, it runs
 * CopyElements and CopyMinerals. CopyElements buffers the matching element spectra and re-inserts
 * each one with a new id and the new SEM name. CopyMinerals also gathers each spectrum's
 * SpectrumProperty rows, keyed by descriptor name through GetPropertyDescriptorGuids and typed by
 * PropertyDescriptorTypes, and writes them against each copy through InsertSpectrumProperty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using FluentMigrator;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
 
  /// <summary>
  /// FluentMigrator applies migrations in ascending order of this version number and records it, so
  /// the copy runs once per database.
  /// </summary>
  [Migration(201709190000)]
  public class CopyQuantaReferenceSpectraToQuattro : MreMigration 
  {
    #region Private Methods

    /// <summary>
    /// Builds a map from descriptor id to descriptor name over every PropertyDescriptor row.
    /// CopyMinerals uses it to turn SpectrumProperty.PropertyDescriptor_Id values into names that
    /// key PropertyDescriptorTypes. Because it assigns through the indexer, a repeated id keeps the
    /// last name read instead of throwing.
    /// </summary>
    private Dictionary<Guid, string > GetPropertyDescriptorGuids(IDbConnection c, IDbTransaction t)
    {
      var propertyDescriptors = new Dictionary<Guid, string >();

      using (var command = c.CreateCommand()) {
        // Enlists the read in the migration's transaction, so it runs in the same transaction as
        // the case fix and the inserts made in Up.
        command.Transaction = Transaction;
        command.CommandText = @"SELECT Name,Id FROM PropertyDescriptor";
        using (var reader = command.ExecuteReader()) {
          while (reader.Read()) {
            var nameString = reader.GetString(0);
            var id = reader.GetGuid(1);
            propertyDescriptors[id] = nameString;
          }
        }
      }
      return propertyDescriptors;
    }

    /// <summary>
    /// Copies element reference spectra from existingSem to newSem for one detector model. All
    /// matching rows are buffered into a list first, so the reader is closed before the inserts run
    /// on the same connection. With no matching rows, nothing is inserted.
    /// </summary>
    private void CopyElements(IDbConnection c, IDbTransaction t, string existingSem, string newSem)
    {
      // Only rows with this exact, case-sensitive detector string are copied; Up first rewrites
      // the lower-case variant so those rows are included.
      string sqlCommand = "SELECT * From ElementReferenceSpectra WHERE SystemConfig_SEMModel = @ExistingSem AND SystemConfig_XRayDetectorModel = 'XFlash 6 Series'";

      var elementSpectraToBeMigrated = new List<ElementSpectrumToBeMigrated>();

      using (var command = c.CreateCommand()) {
        command.Transaction = Transaction;
        command.CommandText = sqlCommand;
        command.Parameters.Add(new SQLiteParameter("@ExistingSem", DbType.String) {Value = existingSem});
        using (var reader = command.ExecuteReader()) {
          while (reader.Read()) {
            // Columns are read by position from SELECT *, so the ordinals depend on the table's
            // column order. If that order follows the INSERT list below, 0–8 are Id through
            // LiveTime and 13 is AtomicNumber, while 9–12 (CuCountRate, CalibrationAbs, SigmaAbs,
            // SigmaLin) are skipped.
            var elementSpectrum = new ElementSpectrumToBeMigrated {
              SpectrumGuidId = reader.GetGuid(0),
              Sem = reader.GetString(1),
              XrayDetector = reader.GetString(2),
              BeamVoltageKv = reader.GetDouble(3),
              EnergyPerChannelKv = reader.GetDouble(4),
              ZeroPeakChannelOffset = reader.GetInt32(5),
              ChannelCountsBlob = (Byte[])reader.GetValue(6),
              RealTime = reader.GetDouble(7),
              LiveTime = reader.GetDouble(8),
              AtomicNumber = reader.GetInt32(13),
            };
            elementSpectraToBeMigrated.Add(elementSpectrum);
          }
        }
      }

      foreach (var elementSpectrum in elementSpectraToBeMigrated) {
        using (var command = c.CreateCommand()) {
          command.Transaction = Transaction;
          // The new primary key from SQLiteHelper.GetNewGuid is formatted into the SQL text, so
          // each copy gets a fresh id; every other value is bound through parameters.
          command.CommandText = String.Format(
            "INSERT INTO ElementReferenceSpectra (Id, SystemConfig_SEMModel, SystemConfig_XRayDetectorModel, SystemConfig_BeamVoltageKeV, EnergyPerChannelKeV, ZeroPeakChannelOffset, ChannelCounts, RealTime, LiveTime, CuCountRate, CalibrationAbs, SigmaAbs, SigmaLin, AtomicNumber) VALUES ({0}, @c1, @c2, @c3, @c4, @c5, @c6, @c7, @c8, @c9, @c10, @c11, @c12, @c13)", SQLiteHelper.GetNewGuid());
          // Only the SEM model changes. The detector, beam voltage, channel energy, zero offset,
          // channel counts and times are carried over from the source row.
          command.Parameters.Add(new SQLiteParameter("@c1", DbType.String) {Value = newSem});
          command.Parameters.Add(new SQLiteParameter("@c2", DbType.String) {Value = elementSpectrum.XrayDetector});
          command.Parameters.Add(new SQLiteParameter("@c3", DbType.Decimal) {Value = elementSpectrum.BeamVoltageKv});
          command.Parameters.Add(new SQLiteParameter("@c4", DbType.Decimal) {Value = elementSpectrum.EnergyPerChannelKv});
          command.Parameters.Add(new SQLiteParameter("@c5", DbType.Int32) {Value = elementSpectrum.ZeroPeakChannelOffset});
          command.Parameters.Add(new SQLiteParameter("@c6", DbType.Binary) {Value = elementSpectrum.ChannelCountsBlob});
          command.Parameters.Add(new SQLiteParameter("@c7", DbType.Decimal) {Value = elementSpectrum.RealTime});
          command.Parameters.Add(new SQLiteParameter("@c8", DbType.Decimal) { Value = elementSpectrum.LiveTime });
          // The copy supplies null, not source values, for CuCountRate, CalibrationAbs, SigmaAbs
          // and SigmaLin.
          command.Parameters.Add(new SQLiteParameter("@c9", DbType.Decimal) {Value = null});
          command.Parameters.Add(new SQLiteParameter("@c10", DbType.Decimal) {Value = null});
          command.Parameters.Add(new SQLiteParameter("@c11", DbType.Decimal) {Value = null});
          command.Parameters.Add(new SQLiteParameter("@c12", DbType.Decimal) { Value = null });
          command.Parameters.Add(new SQLiteParameter("@c13", DbType.Int32) { Value = elementSpectrum.AtomicNumber });
          command.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Copies mineral reference spectra in three passes. First it loads the matching spectra, then
    /// it loads each spectrum's properties by descriptor name. Finally, for each spectrum it finds
    /// target minerals by category name and inserts one spectrum copy, plus its properties, per
    /// mineral found.
    /// </summary>
    private void CopyMinerals(IDbConnection c, IDbTransaction t, string existingSem, string newSem)
    {

      Dictionary< Guid, string > guidDescriptorNameMap = GetPropertyDescriptorGuids(c, t);

      // The joins through MineralCategories and Category give one row per category of the
      // spectrum's mineral. A mineral with three categories therefore yields three buffered
      // entries with the same spectrum id, each carrying a different category Name as MineralName.
      string sqlCommand = "SELECT mrs.[Id],SystemConfig_SEMModel,SystemConfig_XrayDetectorModel,SystemConfig_BeamVoltageKeV,EnergyPerChannelKeV,ZeroPeakChannelOffset,ChannelCounts,RealTime,LiveTime,CuCountRate,CalibrationAbs,SigmaAbs,SigmaLin,mrs.[Mineral_Id],Name FROM MineralReferenceSpectra mrs JOIN MineralCategories mc on mrs.[Mineral_Id] = mc.[Mineral_Id] JOIN Category c ON mc.[Category_Id] = c.[Id] WHERE SystemConfig_SEMModel = @ExistingSem  AND SystemConfig_XRayDetectorModel = 'XFlash 6 Series'";

      var mineralSpectraToBeMigrated = new List <MineralSpectrumToBeMigrated>();

      using (var command = c.CreateCommand()) {
        command.Transaction = Transaction;
        command.CommandText = sqlCommand;
        command.Parameters.Add(new SQLiteParameter("@ExistingSem", DbType.String) { Value = existingSem });
        using (var reader = command.ExecuteReader()) {
          while (reader.Read()) {
            // RealTime and LiveTime go through GetNullableDouble into the double? properties,
            // whereas CopyElements reads them with GetDouble.
            var mineralSpectrum = new MineralSpectrumToBeMigrated {
              SpectrumGuidId = reader.GetGuid(0),
              Sem = reader.GetString(1),
              XrayDetector = reader.GetString(2),
              BeamVoltageKv = reader.GetDouble(3),
              EnergyPerChannelKv = reader.GetDouble(4),
              ZeroPeakChannelOffset = reader.GetInt32(5),
              ChannelCountsBlob = (Byte[])reader.GetValue(6),
              RealTime = reader.GetNullableDouble(7),
              LiveTime = reader.GetNullableDouble(8),
              MineralId = reader.GetGuid(13),
              MineralName = reader.GetString(14)
            };

            mineralSpectraToBeMigrated.Add(mineralSpectrum);
          }
        }
      }

      //select all descriptors
      using (var command = c.CreateCommand()) {
        // One command is reused to fetch the SpectrumProperty rows of each buffered spectrum by
        // its source id, so each value lands in that spectrum's own SpectrumProperty map.
        string sqlSelectDescriptorColumn = String.Format( "SELECT PropertyDescriptor_Id,ValueDouble,ValueText,ValueBoolean,Spectrum_Id FROM SpectrumProperty WHERE Spectrum_Id=@Id");

        foreach (var mineral in mineralSpectraToBeMigrated) {
          command.Transaction = Transaction;
          command.CommandText = sqlSelectDescriptorColumn;
          command.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = mineral.SpectrumGuidId });
          using (var spectrumPropertyReader = command.ExecuteReader()) {
            while (spectrumPropertyReader.Read()) {

              Guid descriptorIdGuid = spectrumPropertyReader.GetGuid(0);
              // Resolves descriptor id to name and then to the expected DbType. An id missing from
              // the map, or a name missing from PropertyDescriptorTypes, throws
              // KeyNotFoundException and aborts the migration.
              string guidDesriptorName = guidDescriptorNameMap[descriptorIdGuid];
              DbType descriptorType = PropertyDescriptorTypes[guidDesriptorName];

              object valueFromSpectrumReader;
              // The descriptor's type picks which one of the three value columns is read; the
              // other two are ignored. Any other type throws, but PropertyDescriptorTypes holds
              // only Double, String and Boolean.
              switch (descriptorType) {

              case DbType.Double:
                valueFromSpectrumReader = spectrumPropertyReader.GetNullableDouble(1);
                break;
              case DbType.String:
                valueFromSpectrumReader = spectrumPropertyReader.GetNullableString(2);
                break;
              case DbType.Boolean:
                valueFromSpectrumReader = spectrumPropertyReader.GetNullableBool(3);
                break;
              default:
                throw new ArgumentOutOfRangeException();
              }

              // Keyed by name, so a second row for the same descriptor on one spectrum replaces
              // the first value.
              mineral.SpectrumProperty[guidDesriptorName] = valueFromSpectrumReader;
            }
          }
        }
      }

      foreach (var mineralReferenceSpectrum in mineralSpectraToBeMigrated) {

        // Collects the ids of minerals whose category at the 'Mineral Variety' level of the named
        // grouping has this entry's category name, with trailing spaces ignored by RTRIM on both
        // sides. No match means this entry is not copied; three matches give three copies.
        List<Guid> migratadableMineralGuip = new List<Guid>();
        using (var command = c.CreateCommand()) {
          command.Transaction = Transaction;
          command.CommandText = @"SELECT m.id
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
          command.Parameters.Add(new SQLiteParameter("@MineralName", DbType.String) {Value = mineralReferenceSpectrum.MineralName});
          using (var mineralIdReader = command.ExecuteReader()) {
            while (mineralIdReader.Read()) {
              var mineralId = mineralIdReader.GetGuid(0);
              migratadableMineralGuip.Add(mineralId);
            }
          }
        }

        foreach (var mineralGuid in migratadableMineralGuip) {
          // A fresh id per target mineral keeps the copies distinct and lets the count check below
          // find this exact row again.
          var spectrumGuidString = SQLiteHelper.GetNewGuid();
          using (var command = c.CreateCommand()) {
            command.Transaction = Transaction;
            // INSERT…SELECT reapplies the lookup filters with m.Id pinned to this mineral, and
            // takes Mineral_id from the joined row rather than from a parameter.
            command.CommandText = String.Format(@"INSERT INTO MineralReferenceSpectra (Id, SystemConfig_SEMModel, SystemConfig_XRayDetectorModel, SystemConfig_BeamVoltageKeV, EnergyPerChannelKeV, ZeroPeakChannelOffset, ChannelCounts, RealTime, LiveTime, CuCountRate, CalibrationAbs, SigmaAbs, SigmaLin, Mineral_id) 
                                      SELECT {0}, @SEMModel, @XRayDetector, @BeamVoltageKeV, @EnergyPerChannelKeV, @ZeroPeakChannelOffset, @ChannelCounts, @RealTime, NULL, @CuCountRate, @CalibrationAbs, @SigmaAbs, @SigmaLin, m.Id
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
                                      AND m.Id=@MineralGuid", spectrumGuidString);

            command.Parameters.Add(new SQLiteParameter("@SEMModel", DbType.String) { Value = newSem });
            command.Parameters.Add(new SQLiteParameter("@XRayDetector", DbType.String) { Value = mineralReferenceSpectrum.XrayDetector });
            command.Parameters.Add(new SQLiteParameter("@BeamVoltageKeV", DbType.Decimal) { Value = mineralReferenceSpectrum.BeamVoltageKv });
            command.Parameters.Add(new SQLiteParameter("@EnergyPerChannelKeV", DbType.Decimal) { Value = mineralReferenceSpectrum.EnergyPerChannelKv });
            command.Parameters.Add(new SQLiteParameter("@ZeroPeakChannelOffset", DbType.Int32) { Value = mineralReferenceSpectrum.ZeroPeakChannelOffset });
            command.Parameters.Add(new SQLiteParameter("@ChannelCounts", DbType.Binary) { Value = mineralReferenceSpectrum.ChannelCountsBlob });
            command.Parameters.Add(new SQLiteParameter("@RealTime", DbType.Decimal) { Value = mineralReferenceSpectrum.RealTime});
            command.Parameters.Add(new SQLiteParameter("@LiveTime", DbType.Decimal) { Value = mineralReferenceSpectrum.LiveTime});
            command.Parameters.Add(new SQLiteParameter("@CuCountRate", DbType.Decimal) { Value = null });
            command.Parameters.Add(new SQLiteParameter("@CalibrationAbs", DbType.Decimal) { Value = null});
            command.Parameters.Add(new SQLiteParameter("@SigmaAbs", DbType.Decimal) { Value = null});
            command.Parameters.Add(new SQLiteParameter("@SigmaLin", DbType.Decimal) { Value = null});
            command.Parameters.Add(new SQLiteParameter("@MineralName", DbType.String) { Value = mineralReferenceSpectrum.MineralName });
            command.Parameters.Add(new SQLiteParameter("@MineralGuid", DbType.Guid) { Value = mineralGuid });

            command.ExecuteNonQuery();

            // check that the newly updated one a single one exists - will help validate our query to help backtrack/debug errors
            command.CommandText =
              String.Format( @"SELECT COUNT(*) FROM MineralReferenceSpectra WHERE Id = {0}", spectrumGuidString);
            // SQLite returns COUNT(*) as a 64-bit integer, hence the Int64 cast. Properties are
            // copied only when exactly one row has the new id; otherwise the spectrum row stays
            // without properties and no error is raised.
            if ((Int64)command.ExecuteScalar() == 1) {
              foreach (var propertyPair in mineralReferenceSpectrum.SpectrumProperty) {
                var descriptorName = propertyPair.Key;
                var value = propertyPair.Value;
                // The type is looked up again by name, so InsertSpectrumProperty binds the value
                // with the same DbType that was used to read it.
                var propertyTableType = PropertyDescriptorTypes[descriptorName];

                InsertSpectrumProperty(c, spectrumGuidString, value, propertyTableType, descriptorName);
              }
              continue;
            }
          }
        }
      }
    }

    /// <summary>
    /// Writes one SpectrumProperty row for a copied spectrum, choosing the value column from
    /// valueType: Double → ValueDouble, Boolean → ValueBoolean, String → ValueText. The column
    /// name, a new row id and the spectrum id are formatted into the SQL, while the value and
    /// descriptor name are bound. INSERT…SELECT resolves PropertyDescriptor_Id by name, so an
    /// unknown name inserts nothing and a name held by two descriptors inserts two rows.
    /// </summary>
    private static void InsertSpectrumProperty(IDbConnection connection, string spectrumGuidString, object value, DbType valueType, string descriptorName)
    {
      string tableSupportedType = null;

      switch (valueType) {
      case DbType.Double:
        tableSupportedType = "ValueDouble";
        break;
      case DbType.Boolean:
        tableSupportedType = "ValueBoolean";
        break;
      default:
        if (valueType == DbType.String) {
          tableSupportedType = "ValueText";
        } else {
          System.Diagnostics.Trace.Assert(false, string.Format("Spectrum Property does not support type", valueType.ToString()));
        }
        break;
      }

      using (var command = connection.CreateCommand()) {
        command.CommandText = String.Format(
          @"INSERT INTO SpectrumProperty (Id, {0}, Spectrum_Id, PropertyDescriptor_Id)
                      SELECT {1}, @c1, {2}, d.Id
                      FROM propertydescriptor d
                      WHERE name = @c2", tableSupportedType,
          SQLiteHelper.GetNewGuid(), spectrumGuidString);
        // The value is bound with the descriptor's own DbType, so a null read from the source row
        // is passed on as the parameter value.
        command.Parameters.Add(new SQLiteParameter("@c1", valueType) { Value = value});
        command.Parameters.Add(new SQLiteParameter("@c2", DbType.String) { Value = descriptorName});
        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Rewrites the lower-case variant of the detector model string to the capitalised one in both
    /// spectrum tables, so the exact-match filters in CopyElements and CopyMinerals pick up rows
    /// stored either way. Rows that are already capitalised are untouched, so a second run changes
    /// nothing.
    /// </summary>
    private void FixBrukerXFlash6SeriesCaseMismatch(IDbConnection c, IDbTransaction t)
    {
      //For a sample database created from the build 12.2 release of the Bruker MERLIN software, 
      //the spectral library returned "XFlash 6 series" instead of "XFlash 6 Series". This is inconsistent
      //with the case of other SDDs, such as "XFlash 5010 Series" and "X-Flash 7xxx Series" 

      var elementReferenceSpectraFix = "UPDATE ElementReferenceSpectra " +
               "SET SystemConfig_XRayDetectorModel=\"XFlash 6 Series\" "+
               "WHERE SystemConfig_XRayDetectorModel=\"XFlash 6 series\"";

      var mineralReferenceSpectraFix = "UPDATE MineralReferenceSpectra " +
         "SET SystemConfig_XRayDetectorModel=\"XFlash 6 Series\" " +
         "WHERE SystemConfig_XRayDetectorModel=\"XFlash 6 series\"";


      using (var command = c.CreateCommand()) {
        command.Transaction = Transaction;
        command.CommandText = elementReferenceSpectraFix;
        command.ExecuteNonQuery();
        command.CommandText = mineralReferenceSpectraFix;
        command.ExecuteNonQuery();
      }

    }

    /// <summary>
    /// Key is the target SEM model and Value is the source whose spectra are copied; Up reads them
    /// that way round. Each added pair adds one more element and mineral copy pass.
    /// </summary>
    private static readonly Dictionary<string, string> EquivalentSems = new Dictionary<string, string> {
      {"Quattro", "Quanta FEG"}
    };

    #endregion


    #region MigrationBase Implementation
    /// <summary>
    /// Execute.WithConnection queues the lambda as a migration expression and hands it
    /// FluentMigrator's connection and transaction when that expression runs.
    /// </summary>
    public override void Up()
    {
      Execute.WithConnection((c, t) => {
        FixBrukerXFlash6SeriesCaseMismatch(c, t);
        foreach (var equivalentSem in EquivalentSems) {
          var existingSem = equivalentSem.Value;
          var newSem = equivalentSem.Key;
          CopyElements(c, t, existingSem, newSem);
          CopyMinerals(c, t, existingSem, newSem);
        }
      });
    }

    #endregion


    /// <summary>
    /// In-memory snapshot of one source spectrum row, filled by the readers and read back to build
    /// the insert parameters. SpectrumGuidId keeps the source id, so properties can be fetched
    /// after the rows are buffered.
    /// </summary>
    private class ReferenceSpectrumToBeMigrated
    {
      public Guid SpectrumGuidId { get; set; }

      public string Sem { get; set; }

      public string XrayDetector { get; set; }

      public double BeamVoltageKv { get; set; }

      public double EnergyPerChannelKv { get; set; }

      public int ZeroPeakChannelOffset { get; set; }

      public Byte[] ChannelCountsBlob { get; set; }
      /// <summary>
      /// Nullable so CopyMinerals can hold NULL times; CopyElements fills both times through
      /// GetDouble.
      /// </summary>
      public double? RealTime { get; set; }
      public double? LiveTime { get; set; }
    }

    /// <summary>
    /// Adds the atomic number, which is copied unchanged into each new element row.
    /// </summary>
    private class ElementSpectrumToBeMigrated : ReferenceSpectrumToBeMigrated
    {
      public int AtomicNumber { get; set; }
    }

    private class MineralSpectrumToBeMigrated : ReferenceSpectrumToBeMigrated
    {
      /// <summary>
      /// Creating the map here lets the property pass add to it without a null check. A spectrum
      /// with no property rows keeps an empty map, and its copies get no properties.
      /// </summary>
      public MineralSpectrumToBeMigrated()
      {
        SpectrumProperty = new Dictionary<string, object>();
      }

      /// <summary>
      /// Holds the category name from the join, not necessarily the mineral's own name, and it is
      /// the key used to find target minerals.
      /// </summary>
      public string MineralName { get; set; }
      public Guid MineralId { get; set; }
      /// <summary>
      /// Named after the descriptor name
      /// </summary>
      public Dictionary<string, object> SpectrumProperty { get; private set; }
    }

    /// <summary>
    /// Fixed table from descriptor name to type. It decides which value column is read and written
    /// for each property, and every descriptor name found on a copied spectrum must appear here or
    /// the migration throws.
    /// </summary>
    private static readonly Dictionary<string, DbType> PropertyDescriptorTypes = new Dictionary<string, DbType>{
        { "Detector angle", DbType.Double},
        { "Mn FWHM", DbType.Double},
        { "Source", DbType.String},
        { "Certification", DbType.Boolean},
        { "Hardness", DbType.Double},
        { "Remarks", DbType.String},
        { "Acquisition date", DbType.String},
        { "Beam current", DbType.Double},
        { "Dead time", DbType.Double},
        { "Density", DbType.Double},
        { "Title", DbType.String},
        { "Total counts", DbType.Double},
        { "Unique ID", DbType.String},
        { "BSE", DbType.Double},
        { "CountRate", DbType.Double},
        { "SpectralMatch", DbType.Double},
      };
  }
}
