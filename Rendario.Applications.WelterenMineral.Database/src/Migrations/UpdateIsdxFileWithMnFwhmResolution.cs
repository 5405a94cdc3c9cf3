/*
 * Copies the Mn FWHM value stored in the TileSets table into the X-ray file that
 * GetXrayFilenameForDbConnection returns for the connection. The callback stops without making any
 * change unless four things hold: the database has exactly one tile set, that tile set has a
 * non-null value, the file exists, and the file opens. Only then is the value written.
 */
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using QemScan.SampleMeasurement;
using System;
using System.Data;
using System.IO;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(202006101432)]
    public class UpdateIsdxFileWithMnFwhmResolution : MreMigration
    {
        private const string TileSetsTable = "TileSets";

        public override void Up()
        {
            Execute.WithConnection((c, t) =>
            {
                SynchronizeIsdxMetadataWithTilesetTable(c, t);
            });
        }


        private bool DoesDatabaseContainOneTileSet(IDbConnection c, IDbTransaction t)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = t;
                cmd.CommandText = $"Select count(*) from {TileSetsTable}";
                // COUNT(*) comes back as a 64-bit integer, hence the cast to long. Zero tile sets
                // and several tile sets both return false.
                return (long) cmd.ExecuteScalar() == 1;
            }
        }

        private double? GetMnFwhmFromTilesetTable(IDbConnection c, IDbTransaction t)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = t;
                cmd.CommandText = $"SELECT MnFWHMKeV FROM {TileSetsTable} LIMIT 1";
                object result = cmd.ExecuteScalar();
                // Both a missing row and a SQL NULL become null, which makes the caller stop.
                return (result == null || DBNull.Value.Equals(result))
                    ? default(double?)
                    : System.Convert.ToDouble(result);                
            }
        }

        private void SynchronizeIsdxMetadataWithTilesetTable(IDbConnection c, IDbTransaction t)
        {
            // The LIMIT 1 read that follows gives the single tile set's value only because this
            // check has confirmed there is exactly one.
            if (!DoesDatabaseContainOneTileSet(c, t))
            {
                return;
            }

            // get Mn FWHM from the tileset table
            var mnFwhm = GetMnFwhmFromTilesetTable(c, t);

            if (!mnFwhm.HasValue)
            {
                return;
            }

            var isdxFilename = DbConnectionExtensions.GetXrayFilenameForDbConnection(c);

            if (!File.Exists(isdxFilename))
            {
                return;
            }
            using (var isdx = new XrayIO())
            {
                 // open the isdx file for writing, keeping its spectra; closing it saves the change
                if (!isdx.OpenAndAppendExistingFile(isdxFilename, true))
                {                    
                    return;
                }

                // set Mn Fwhm on the isdx level                
                isdx.MnFwHmKv = (float)mnFwhm.Value;
            }
        }       

        public override void Down()
        {
            throw new System.NotImplementedException();
        }

    }
}
