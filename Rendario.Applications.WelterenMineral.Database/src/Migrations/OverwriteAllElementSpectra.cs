/*
 * Refreshes element reference spectra from a semicolon-separated resource embedded in this
 * assembly, issuing one UPDATE per line on the migration's connection. Rows are matched on SEM
 * model, detector model, beam voltage and atomic number. A line with no matching row changes
 * nothing, because no INSERT is issued. Afterwards the LiveTime of every MineralReferenceSpectra
 * row is cleared. Down throws, so this cannot be undone.
 */
using System;
using FluentMigrator;
using System.IO;
using System.Reflection;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using System.Data.SQLite;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
  [Migration(201603311044)]
  public class OverwriteAllElementSpectra : MreMigration
  {
    public override void Down()
    {
      throw new NotImplementedException();
    }

    public override void Up()
    {
      Execute.WithConnection((c, t) =>
      {
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Rendario.Applications.WelterenMineral.Database.Resources.BrukerElementData_LiveTimeUpdate.csv")))
        {
          string line;
          // Every line read, including a blank one, must pass the field check below, or the whole
          // migration fails.
          while ((line = reader.ReadLine()) != null)
          {
            string[] parts = line.Split(';');
            // Exactly 13 fields are required, so a line with 12 or 14 throws InvalidDataException.
            // Nothing here reads fields 8 to 11.
            if ((line.Length > 0) && (parts.Length == 13))
            {
              using (CultureBlock.UseInvariantCulture())
                using (var command = c.CreateCommand())
                {
                  string semModel = parts[0];
                  string xDetModel = parts[1];
                  // Decimal fields are parsed with the invariant culture, so "20.5" reads as 20.5
                  // even on a machine whose locale uses a comma separator.
                  double beamVoltageKev = Convert.ToDouble(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                  int atomicNumber = Convert.ToInt32(parts[12]);

                  double keVPerChannel = Convert.ToDouble(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                  int zeroPeakChannelOffset = Convert.ToInt32(parts[4]);
                  double realTime = Convert.ToDouble(parts[6], System.Globalization.CultureInfo.InvariantCulture);
                  double liveTime = Convert.ToDouble(parts[7], System.Globalization.CultureInfo.InvariantCulture);

                  // The match columns also appear in SET but receive the values they are matched
                  // on, so in effect only calibration, counts and timing change.
                  command.CommandText =
                  "UPDATE ElementReferenceSpectra Set SystemConfig_SEMModel=@semModel, SystemConfig_XRayDetectorModel=@xDetModel, SystemConfig_BeamVoltageKeV=@beamVoltage, EnergyPerChannelKeV=@keVPerChannel, ZeroPeakChannelOffset=@zeroPeakChannelOffset, ChannelCounts=@c1, RealTime=@realTime, LiveTime=@liveTime, AtomicNumber=@atomicNumber  WHERE SystemConfig_SEMModel=@semModel AND SystemConfig_XRayDetectorModel=@xDetModel AND SystemConfig_BeamVoltageKeV=@beamVoltage AND AtomicNumber=@atomicNumber";
                  command.Parameters.Add(new SQLiteParameter("@semModel", semModel));
                  command.Parameters.Add(new SQLiteParameter("@xDetModel", xDetModel));
                  command.Parameters.Add(new SQLiteParameter("@beamVoltage", beamVoltageKev));
                  command.Parameters.Add(new SQLiteParameter("@keVPerChannel", keVPerChannel));
                  command.Parameters.Add(new SQLiteParameter("@zeroPeakChannelOffset", zeroPeakChannelOffset));
                  command.Parameters.Add(new SQLiteParameter("@realTime", realTime));
                  command.Parameters.Add(new SQLiteParameter("@liveTime", liveTime));
                  command.Parameters.Add(new SQLiteParameter("@atomicNumber", atomicNumber));
                  // Field 5 holds the channel counts as Base64 and is stored as a binary blob;
                  // invalid Base64 throws FormatException.
                  command.Parameters.Add(new SQLiteParameter("@c1", System.Data.DbType.Binary) { Value = Convert.FromBase64String(parts[5]) });
                  command.ExecuteNonQuery();
                }
            }
            else
            {
              throw new System.IO.InvalidDataException("The csv file doesn't contain the required fields for migration.");
            }
          }
        }
      });

      //Invalidate LiveTime for all MineralReferenceSpectra 
      Execute.Sql("UPDATE MineralReferenceSpectra SET LiveTime=null");
    }
  }
}
