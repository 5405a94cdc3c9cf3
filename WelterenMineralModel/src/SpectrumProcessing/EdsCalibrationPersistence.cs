/*
 * Stores and reads one detector calibration per tile set in an SQLite table, keyed by the tile
 * set's GUID as text. Every read and write first runs the CREATE TABLE IF NOT EXISTS statement, so
 * the table is made on first use. Saving goes through UpdateCalibrationStatus, which makes sure
 * the row exists, and then writes the values with an UPDATE. Loading treats a row with any of
 * gain, offset or Mn FWHM unset as no calibration.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.EdsCalibration;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;
using Rendario.Applications.WelterenMineral.Database;

namespace Welteren.SpectrumProcessing
{
    /// <summary>
    /// Keeps the detector calibration worked out for a tile set in the measurement database
    /// (table EdsDetectorCalibration, one row per tile set).
    /// </summary>
    public static class EdsCalibrationPersistence
    {
        /// <summary>
        /// Gain, offset and FWHM are nullable so that a row can exist with only the status flag
        /// set, as UpdateCalibrationStatus leaves it.
        /// </summary>
        private const string CreateTable =
            "CREATE TABLE IF NOT EXISTS EdsDetectorCalibration (TileSetId TEXT PRIMARY KEY, Gain REAL, OffsetKeV REAL, MnFwhmKeV REAL, IsCalibrated INTEGER NOT NULL DEFAULT 0)";

        /// <summary>
        /// Row shape for SqlQuery, whose column names must match these property names; IsCalibrated
        /// is a long because SQLite returns INTEGER values as 64-bit.
        /// </summary>
        private class CalibrationRow
        {
            public double? Gain { get; set; }
            public double? OffsetKeV { get; set; }
            public double? MnFwhmKeV { get; set; }
            public long IsCalibrated { get; set; }
        }

        /// <summary>
        /// Null when no calibration was saved for the tile set.
        /// </summary>
        public static IEdsDetectorCalibration LoadCalibrationFromDatabase(IXRayDbContext context, Guid tileSetId)
        {
            var row = Read(context, tileSetId);
            // A missing row and a row holding only a status flag both give null; the IsCalibrated
            // flag is not looked at here.
            if (row?.Gain == null || row.OffsetKeV == null || row.MnFwhmKeV == null)
            {
                return null;
            }

            return new EdsDetectorCalibration(row.Gain.Value, row.OffsetKeV.Value, row.MnFwhmKeV.Value);
        }

        public static IEdsDetectorCalibration LoadCalibrationFromDatabase(IXRayDbContext context, IMeasurementDataSource measurementDataSource)
        {
            return LoadCalibrationFromDatabase(context, measurementDataSource.TileSetId);
        }

        /// <summary>
        /// Forgets the calibrations saved in the measurement database, so the next analysis works them out again.
        /// </summary>
        public static void ClearEdsCalibration(this IXRayDbContext context, IProgressDisplay progressDisplay)
        {
            // The table is made first so that the DELETE also works on a database that never
            // stored a calibration; every tile set's row goes, status flags included.
            context.Database.ExecuteSqlCommand(CreateTable);
            context.Database.ExecuteSqlCommand("DELETE FROM EdsDetectorCalibration");
        }

        public static void UpdateCalibrationStatus(IXRayDbContext context, Guid tileSetId, bool isCalibrated)
        {
            context.Database.ExecuteSqlCommand(CreateTable);
            // Makes sure the tile set's row exists without changing an existing one, so this
            // UPDATE and the one in SaveCalibrationToDatabase always find a row to change.
            context.Database.ExecuteSqlCommand(
                "INSERT OR IGNORE INTO EdsDetectorCalibration (TileSetId, IsCalibrated) VALUES (@id, 0)",
                new SQLiteParameter("@id", Key(tileSetId)));
            context.Database.ExecuteSqlCommand(
                "UPDATE EdsDetectorCalibration SET IsCalibrated = @calibrated WHERE TileSetId = @id",
                new SQLiteParameter("@calibrated", isCalibrated ? 1 : 0), new SQLiteParameter("@id", Key(tileSetId)));
        }

        /// <summary>
        /// Stores the calibration; true when it differs from the one stored before.
        /// </summary>
        public static bool SaveCalibrationToDatabase(IXRayDbContext context, Guid tileSetId, IEdsDetectorCalibration calibration, bool isCalibrated)
        {
            // Read before any write, so that the result compares against the previous values.
            var before = LoadCalibrationFromDatabase(context, tileSetId);
            UpdateCalibrationStatus(context, tileSetId, isCalibrated);
            // A null calibration writes NULL to all three columns, after which loading returns
            // null for this tile set.
            context.Database.ExecuteSqlCommand(
                "UPDATE EdsDetectorCalibration SET Gain = @gain, OffsetKeV = @offset, MnFwhmKeV = @fwhm WHERE TileSetId = @id",
                new SQLiteParameter("@gain", (object)calibration?.Gain ?? DBNull.Value),
                new SQLiteParameter("@offset", (object)calibration?.OffsetKeV ?? DBNull.Value),
                new SQLiteParameter("@fwhm", (object)calibration?.PeakSpreadModel.MnFwhm ?? DBNull.Value),
                new SQLiteParameter("@id", Key(tileSetId)));

            if (before == null || calibration == null)
            {
                // Both null gives false; exactly one null gives true.
                return before != calibration;
            }

            // Exact double comparison, so any difference in any of the three values counts as a
            // change.
            return before.Gain != calibration.Gain
                   || before.OffsetKeV != calibration.OffsetKeV
                   || before.PeakSpreadModel.MnFwhm != calibration.PeakSpreadModel.MnFwhm;
        }

        /// <summary>
        /// The element reference spectra of the measurement's system configuration, by atomic number.
        /// </summary>
        public static IDictionary<int, ISpectrumForClassification<long>> FetchReferenceElements(IXRayDbContext context, ISemConfiguration semConfiguration)
        {
            return new ElementSpectraService().ReferencesForSystemConfig(context, semConfiguration);
        }

        private static CalibrationRow Read(IXRayDbContext context, Guid tileSetId)
        {
            context.Database.ExecuteSqlCommand(CreateTable);
            // TileSetId is the primary key, so there is at most one row; FirstOrDefault gives null
            // when there is none.
            return context.Database.SqlQuery<CalibrationRow>(
                    "SELECT Gain, OffsetKeV, MnFwhmKeV, IsCalibrated FROM EdsDetectorCalibration WHERE TileSetId = @id",
                    new SQLiteParameter("@id", Key(tileSetId)))
                .FirstOrDefault();
        }

        /// <summary>
        /// Every query compares the text column with this format, so writes and lookups must both
        /// use the hyphenated "D" form.
        /// </summary>
        private static string Key(Guid tileSetId) => tileSetId.ToString("D");
    }
}
