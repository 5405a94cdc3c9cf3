/*
 * Creates TilesetMetadata and gives each existing tile set a row holding the same thumbnail, taken
 * from image files in the database's folder. GetTileImageForMeasurement picks the image. It skips
 * the disk search for an in-memory database, prefers the merged classified tile over a BSE tile,
 * and otherwise falls back to the EmptyImage sentinel. ImageToByte turns that sentinel into null,
 * so Thumbnail stays NULL when no image is found.
 */
using FluentMigrator;
using Rendario.Applications.WelterenMineral.Utils.Databases.Migrations;
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using System.Data.SQLite;
using Newtonsoft.Json;

namespace Rendario.Applications.WelterenMineral.Database.Migrations
{
    [Migration(201912170900)]
    public class TilesetThumbnail : MreMigration
    {
        private const string InMemoryDatabasePath = ":memory:";
        /// <summary>
        /// A shared 1x1 sentinel that marks "no image"; ImageToByte compares against it by
        /// reference, not by content.
        /// </summary>
        static readonly Bitmap EmptyImage = new Bitmap(1, 1);

        static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.All,
            Formatting = Newtonsoft.Json.Formatting.Indented
        };

        private static Image cropImage(Image img, Size cropArea)
        {
            var bmpImage = new Bitmap(img);
            return bmpImage.Clone(new Rectangle(new Point(0, 0), cropArea),
                bmpImage.PixelFormat);
        }

        public override void Up()
        {
            var table = MreCreate.MreTable("TilesetMetadata");
            table.WithColumn("Id").AsGuid().PrimaryKey();
            table.WithColumn("Thumbnail").AsBinary().Nullable();

            this.Execute.WithConnection((c, t) =>
            {
                using (var thumbnail = this.GetTileImageForMeasurement(c))
                {
                    // INSERT ... SELECT copies every Id from Tilesets and binds the same
                    // @thumbnailData blob to each row, so all tile sets share one thumbnail.
                    var sql = string.Format("INSERT INTO TilesetMetadata(Id, Thumbnail) SELECT Id, @thumbnailData FROM Tilesets");
                    using (var command = c.CreateCommand())
                    {
                        var data = ImageToByte(thumbnail);
                        // The command joins the migration's transaction t, so the insert commits
                        // or rolls back together with this migration.
                        command.Transaction = t;
                        command.CommandText = sql;
                        command.Parameters.Add(new SQLiteParameter("@thumbnailData", DbType.Binary)
                        {
                            Value = data
                        }
                        );
                        command.ExecuteNonQuery();
                    }
                }
            });
        }

        public static byte[] ImageToByte(Image img)
        {           
            // This is a reference check, so a real image that happens to be 1x1 would still be
            // converted.
            if (img == EmptyImage)
            {
                return null;
            }

            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        private string FindBseTileImage(string baseFolder)
        {
            if (string.IsNullOrEmpty(baseFolder))
            {
                return null;
            }

            // Three layouts are tried in order: the first subfolder whose path contains
            // "BseImage-", then the folder named in BsePath.txt, then the fixed Texture BSE
            // folder. The first two return a path without checking that the tile file exists.
            var viewDirectory = System.IO.Directory.EnumerateDirectories(baseFolder).Where(
                fn =>
                {
                    return fn.Contains("BseImage-");
                }).FirstOrDefault();

            if (viewDirectory != null)
            {
                return Path.Combine(viewDirectory, "0\\data\\l_0\\c_0\\tile_0.tif");
            }

            var bseFileName = Path.Combine(baseFolder, "BsePath.txt");
            if (File.Exists(bseFileName))
            {
                var bseViewName = File.ReadAllText(bseFileName);
                return Path.Combine(Path.Combine(baseFolder, bseViewName), "data\\l_0\\c_0\\tile_0.tif");
            }

            var oldBseComponents = Path.Combine(baseFolder, @"data-results\Texture BSE\data\l_0\c_0");
            if (Directory.Exists(oldBseComponents))
            {
                return Path.Combine(oldBseComponents, "tile_0.tif");
            }

            return null;
        }

        private string FindClassifiedTileImage(string baseFolder)
        {
            var mergedComponents = Path.Combine(baseFolder, @"data-results\Merged Results\data\l_0\c_0");
            if (Directory.Exists(mergedComponents))
            {
                return Path.Combine(mergedComponents, "tile_0.tif");
            }

            return null;
        }

        private Bitmap GetTileImageForMeasurement(IDbConnection connection)
        {
            // ":memory:" is SQLite's name for an in-memory database, which has no folder to
            // search, so the sentinel is returned at once.
            var dbFilename = connection.GetMineralDatabaseFilenameFromDbConnection();
            if (dbFilename == InMemoryDatabasePath)
            {
                return EmptyImage;
            }

            var dir = Path.GetDirectoryName(dbFilename);
            var bsePath = FindBseTileImage(dir);
            var classifiedPath = FindClassifiedTileImage(dir);

            try
            {
                // The classified tile wins when both paths exist. If it fails to load, the BSE
                // tile is not tried, and the catch leads to EmptyImage instead of failing the
                // migration.
                if (classifiedPath != null)
                {
                    return (Bitmap)Bitmap.FromFile(classifiedPath);
                }
                if (bsePath != null)
                {
                    return (Bitmap)Bitmap.FromFile(bsePath);
                }
            }
            catch
            {
                // Ignore any errors
            }

            return EmptyImage;
        }

        public override void Down()
        {
            throw new NotImplementedException();
        }
    }
}
