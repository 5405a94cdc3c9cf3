/*
 * Moves every measured spectrum out of the MeasuredSpectra table into a separate x-ray file
 * written through XrayIO, then drops that table. Up adds RealTime, LiveTime and RawSpectrumId to
 * MeasuredPoints, runs MigrateToISDX on the migration connection, and then deletes
 * MeasuredSpectra. That order matters because the copy fills the new columns and reads the table
 * being dropped. The first joined row supplies the file-wide metadata through SetISDXMetadata.
 * Each row with channel counts is appended as a spectrum, and its point records its times and the
 * spectrum's index in the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using Rendario.Applications.WelterenMineral.BasicTypes.XrayAnalysis;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using FluentMigrator;
using QemScan.SampleMeasurement;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  [Migration(201804181300)]
  public class MigrateXraysToISDX : MreMigration
  {
    #region MigrationBase Implementation

    // http://blogs.msdn.com/b/psssql/archive/2010/04/02/how-it-works-msg-1101-or-msg-1105-is-sql-server-running-out-of-space-in-the-filegroup.aspx
    private const int HR_ERROR_HANDLE_DISK_FULL = unchecked((int)0x80070027);
    /// <summary>
    /// HResult values compared in the IOException handler to recognise a full disk.
    /// </summary>
    private const int HR_ERROR_DISK_FULL = unchecked((int)0x80070070);

    public override void Up()
    {
      // Existing rows start at 0 in the new columns. Points that have no spectrum, or NULL channel
      // counts, are never updated and keep those zeros.
      Alter.Table("MeasuredPoints")
        .AddColumn("RealTime").AsDouble().SetExistingRowsTo(0f)
        .AddColumn("LiveTime").AsDouble().SetExistingRowsTo(0f)
        .AddColumn("RawSpectrumId").AsInt32().SetExistingRowsTo(0);
      

      Execute.WithConnection(MigrateToISDX);

      // Queued after the copy, so the source table is removed only once the spectra have been
      // written out.
      Delete.Table("MeasuredSpectra");
    }

    #endregion

    /// <summary>
    /// Returns defaultValue when the named column is DBNull, and the double value otherwise; for
    /// example, a NULL SigmaAbs yields 0.0.
    /// </summary>
    private double GetDBValue(IDataReader reader, string key, double defaultValue)
    {
      if (reader[key] == DBNull.Value)
      {
        return defaultValue;
      }
      return reader.GetDouble(reader.GetOrdinal(key));
    }

    /// <summary>
    /// Same rule for integer columns. Overload resolution picks this version because the caller
    /// passes an int default, such as 0 for ZeroPeakChannelOffset.
    /// </summary>
    private int GetDBValue(IDataReader reader, string key, int defaultValue)
    {
      if (reader[key] == DBNull.Value)
      {
        return defaultValue;
      }
      return reader.GetInt32(reader.GetOrdinal(key));
    }

    /// <summary>
    /// Reads every measured point joined to its spectrum. Only for the first row does it create and
    /// open the x-ray file, using that row's metadata. The SEM, detector and calibration columns of
    /// later rows are not read, so the file carries only the first row's values.
    /// </summary>
    private void MigrateToISDX(IDbConnection c, IDbTransaction t)
    {
      XrayIO isdxDB = null;
      string isdxFilename = null;
      using (var command = c.CreateCommand())
      {
        command.Transaction = Transaction;
        command.CommandText = @"SELECT mp.Id,
                                                    mp.TileX,
                                                    mp.TileY,
                                                    mp.PositionX,       
                                                    mp.PositionY,       
                                                    mp.RepresentedRegionBounds_MinX,       
                                                    mp.RepresentedRegionBounds_MaxX,       
                                                    mp.RepresentedRegionBounds_MinY,       
                                                    mp.RepresentedRegionBounds_MaxY,    
                                                    ms.SystemConfig_SEMModel,
                                                    ms.SystemConfig_XRayDetectorModel,
                                                    ms.SystemConfig_BeamVoltageKeV,
                                                    ms.EnergyPerChannelKeV,
                                                    ms.ZeroPeakChannelOffset,
                                                    ms.CuCountRate,
                                                    ms.SigmaAbs,
                                                    ms.SigmaLin,
                                                    ms.ChannelCounts,
                                                    ms.RealTime,
                                                    ms.LiveTime
                                                    FROM MeasuredPoints mp
                                                    JOIN MeasuredPointSpatialLookup mpsl ON mpsl.measuredpoint_id = mp.id
                                                    JOIN MeasuredSpectra ms ON mpsl.measuredpoint_id = ms.id";
        using (var reader = (DbDataReader)command.ExecuteReader())
        {
          // Gating on HasRows means an empty join creates no file, leaves TileSets unchanged and
          // keeps the new point columns at zero.
          if (reader.HasRows)
          {
            isdxFilename = c.GetXrayFilenameForDbConnection();
            try
            {
              using (isdxDB = new XrayIO())
              {
                bool hasRecords = reader.Read();
                if (!hasRecords)
                {
                  return; // nothing more to do
                }
                // These are direct casts, so a NULL SEM or detector model in the first row throws
                // InvalidCastException. The numeric metadata instead falls back to 0 through
                // GetDBValue.
                string systemConfigSEMModel = (string) reader["SystemConfig_SEMModel"];
                string systemConfigXRayDetectorModel = (string) reader["SystemConfig_XRayDetectorModel"];
                double systemConfigBeamVoltageKeV = GetDBValue(reader, "SystemConfig_BeamVoltageKeV", 0.0);
                double energyPerChannelKeV = GetDBValue(reader, "EnergyPerChannelKeV", 0.0);
                int zeroPeakChannelOffset = GetDBValue(reader, "ZeroPeakChannelOffset", 0);
                double cuCountRate = GetDBValue(reader, "CuCountRate", 0.0);
                double sigmaAbs = GetDBValue(reader, "SigmaAbs", 0.0);
                double sigmaLin = GetDBValue(reader, "SigmaLin", 0.0);

                isdxDB.OpenForWriting(isdxFilename);
                SetISDXMetadata(isdxDB, systemConfigSEMModel, systemConfigXRayDetectorModel, systemConfigBeamVoltageKeV,
                  energyPerChannelKeV, zeroPeakChannelOffset, cuCountRate, sigmaAbs, sigmaLin);

                while (hasRecords)
                  {
                  // Rows whose ChannelCounts is NULL are skipped: nothing is appended, and the
                  // point keeps RealTime, LiveTime and RawSpectrumId at 0.
                  if (reader["ChannelCounts"] != null && !Convert.IsDBNull(reader["ChannelCounts"]))
                    {
                    Guid id = (Guid)reader["Id"];
                    double realTime = reader["RealTime"] != DBNull.Value ? reader.GetDouble(reader.GetOrdinal("RealTime")) : 0.0;
                    double liveTime = reader["LiveTime"] != DBNull.Value ? reader.GetDouble(reader.GetOrdinal("LiveTime")) : 0.0;
                    var counts = ((byte[])reader["ChannelCounts"]).Unzip<IReadOnlyList<int>>().ToArrayIfNotAlready().AsLongArray();
                      isdxDB.AppendSpectra(counts);
                    // After the append, SpectraCount minus one is the index of the spectrum just
                    // written. The first appended spectrum gives a count of 1 and RawSpectrumId 0;
                    // the third gives 2.
                    uint spectraCount = isdxDB.SpectraCount;

                    var commandText = @"UPDATE MeasuredPoints 
                                                SET RealTime=@RealTime, LiveTime=@LiveTime, RawSpectrumId=@RawSpectrumId 
                                                WHERE id=@id";

                    using (var innerCommand = c.CreateCommand())
                    {
                      // The update runs on the same connection while the outer reader is still
                      // open, inside the migration's transaction.
                      innerCommand.Transaction = Transaction;
                      innerCommand.CommandText = commandText;
                      innerCommand.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = id });
                      innerCommand.Parameters.Add(new SQLiteParameter("@RealTime", DbType.Double) { Value = realTime });
                      innerCommand.Parameters.Add(new SQLiteParameter("@LiveTime", DbType.Double) { Value = liveTime });
                      innerCommand.Parameters.Add(new SQLiteParameter("@RawSpectrumId", DbType.Double) { Value = spectraCount - 1 });
                      innerCommand.ExecuteNonQuery();
                    }
                    }

                  hasRecords = reader.Read();
                  }

                  // Every TileSets row is updated, since there is no WHERE clause, to the number
                  // of spectra in the file. That number counts only the rows that had channel
                  // counts.
                  uint count = isdxDB.SpectraCount;
                  const string commandText2 = "UPDATE TileSets SET PixelsXrayed=@XrayCount";
                  using (var updateTileSets = c.CreateCommand())
                  {
                    updateTileSets.Transaction = t;
                    updateTileSets.CommandText = commandText2;
                    updateTileSets.Parameters.Add(new SQLiteParameter("@XrayCount", DbType.Int32) { Value = (int)count });
                    updateTileSets.ExecuteNonQuery();
                  }
              }
            }
            catch (IOException ex)
            {
              // The file is closed first so it can be deleted below. isdxDB is null or not yet
              // open if the failure came before OpenForWriting.
              if (isdxDB != null && isdxDB.IsOpen)
              {
                isdxDB.Close();
              }
              // The file is removed only for a full disk; any other IOException leaves the partly
              // written file. In both cases the exception is rethrown, so the migration fails.
              if (ex.HResult == HR_ERROR_DISK_FULL || ex.HResult == HR_ERROR_HANDLE_DISK_FULL)
              {
                if (isdxFilename != null && File.Exists(isdxFilename))
                {
                  // disk full: clean up so we don't leave an empty, useless xray file.
                  File.Delete(isdxFilename);
                }
              }
              throw;
            }
          }
        }
      }
    }

    /// <summary>
    /// Copies the first row's system configuration onto the file properties. It then derives the Mn
    /// FWHM from SigmaAbs and SigmaLin through the energy-resolution type and narrows the result to
    /// float for MnFwHmKv.
    /// </summary>
    private static void SetISDXMetadata(XrayIO isdxDB, string systemConfigSEMModel, string systemConfigXRayDetectorModel, double systemConfigBeamVoltageKeV, double energyPerChannelKeV, int zeroPeakChannelOffset, double cuCountRate, double sigmaAbs, double sigmaLin)
    {
      isdxDB.BatchProcessingMode = true;
      isdxDB.SemType = systemConfigSEMModel;
      isdxDB.XrayDetectorModelID = systemConfigXRayDetectorModel;
      isdxDB.BeamVoltageKeV = systemConfigBeamVoltageKeV;
      isdxDB.ChannelEnergyKeV = energyPerChannelKeV;
      // The cast narrows the offset to ushort; in an unchecked context, values outside 0–65535
      // wrap, so -1 becomes 65535.
      isdxDB.ZeroPeakChannelOffset = (ushort)zeroPeakChannelOffset;
      isdxDB.CopperCountRate = cuCountRate;

      // We don't save the Z2 in the database
      // We don't save smootherAmount in the database
      // We don't save the BetaMinus amount in the database
      // We can ignore PhaseDefinitionMaskPath, since the PhaseDefinition table references the location of the mask on the disk, not the binary data itself
      // We can ignore the settings regarding Automatic Truncation (AutomaticTruncation, AutomaticTruncationMaxRejectCount, AutomaticTruncationMaxTruncatedVsRawCountRatio, AutomaticTruncationMaxTruncatedCountRate, AutomaticTruncationMinTruncatedCountRate, AutomaticTruncationMaxDeadTime) since this is a setting related to acquiring raw spectra data
      // We don't set the following attributes: AnalysisPrecision, EnterpriseID, ConsumableID, CreatedInConfigurationMode, SubmissionKey
      var mnFwhm = new BrukerEdsEnergyResolution() { SigmaAbs = sigmaAbs, SigmaLin = sigmaLin}.MnFWHM;
      float mnFWHmKv = (float)mnFwhm;
      isdxDB.MnFwHmKv = mnFWHmKv;
    }
  }
}
