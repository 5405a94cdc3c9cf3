/*
 * Turns one scan result database into a flat, ordered list of labelled report values plus a tile
 * set name. A static table of label and reader-function pairs is built the first time the class is
 * used. It holds 43 fixed rows, then four stage coordinate rows (X, Y, Z, R) for every
 * CornerPosition other than None. Each constructor call takes the first tile set and its stitch
 * information from the context and runs the readers in table order. It stores the results, so
 * Details does not change after construction. When the database has no tile set, no reader runs
 * and every row holds the text "Unknown"; otherwise values keep their own types, boxed to object,
 * except where a reader turns them into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.BasicTypes.Models.Classification;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Utils;
using Rendario.Applications.WelterenMineral.Utils;
using static Rendario.Applications.WelterenMineral.BasicTypes.Models.StagePosition;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Collects the summary values of one scan result database into an ordered list of label and
    /// value pairs. Every value is read once, in the constructor.
    /// </summary>
    public class MeasurementSummary : IMeasurementSummary
    {
        /// <summary>
        /// Every reader runs here, eagerly, so every database query the table needs runs during
        /// construction. That includes the row counts, the recipe lookup and the duration data.
        /// Nothing in the constructor catches exceptions. If any one reader throws, the exception
        /// leaves the constructor and no summary object is produced, not even a partial one. The
        /// context is only used inside this body and is not kept in a field, so Details and
        /// TileSetName hold values that were already read.
        /// </summary>
        public MeasurementSummary(IXRayDbContext context)
        {
            // Only the first tile set in the database is summarised. The query gives no ordering,
            // so if there is more than one, the query decides which one is used.
            var tileset = context.TileSets.FirstOrDefault();
            // The stitch information is fetched once and passed to every generator, so it is not
            // queried again for each row.
            var stitchInfo = tileset == null ? null : context.GetStitchInformation(tileset);

            // Rows are added in generator order, and the labels are not checked for duplicates.
            foreach (var tuple in generatorFunctions)
            {
                // Item1 is the fixed report label and Item2 is the reader. The label is added even
                // when the value falls back to Unknown. The number and order of rows are therefore
                // the same whether or not the database has a tile set, so a consumer can rely on
                // the row layout.
                var name = tuple.Item1;
                // Readers are only ever called with a non-null tile set, which is why none of them
                // checks it. The null stitchInfo set above for a missing tile set never reaches a
                // reader. The readers that use it still depend on GetStitchInformation returning
                // an object for an existing tile set. A reader's own result may be null, for
                // example a null text property; only a missing tile set turns into Unknown.
                var value = tileset == null ? "Unknown" : tuple.Item2(context, tileset, stitchInfo);

                // _values already exists at this point, because instance field initialisers run
                // before the constructor body.
                _values.Add(KeyValuePair.Create(name, value));
            }

            // Falls back to "Unknown" when there is no tile set or it has no description.
            TileSetName = tileset?.Description ?? "Unknown";
        }

        /// <summary>
        /// The signature matches the generator delegate, so this method can be listed directly as
        /// the Recipe Name entry. The string return type converts to object through method group
        /// conversion, because string is a reference type. stitchInfo is accepted only to fit that
        /// shared signature and is not read. The constructor never passes a null tile set, so in
        /// that path the guard below gives the same Unknown the constructor would.
        /// </summary>
        private static string GetRecipeName(IXRayDbContext context, TileSet tileset, IStitchInformation stitchInfo)
        {
            // Without a tile set there is no recipe id to look up.
            if (tileset == null) return "Unknown";

            // ClassifiedRecipeId is turned into a Guid to match the recipe list's key.
            var recipeId = tileset.ClassifiedRecipeId;
            // Scans RecipesList for the first recipe whose Guid equals the converted id. If
            // several recipes share that Guid, the first one the list yields is used. An id that
            // matches nothing gives a null recipe, which the next line reports as Unknown.
            var recipe = context.RecipesList.FirstOrDefault(r => r.Guid == recipeId.AsGuid);
            // "Unknown" when no recipe in the list has that Guid, or when the recipe has no name.
            return recipe?.Name ?? "Unknown";
        }

        /// <summary>
        /// Reads a value from the first tile set in the context. Returns defaultIfError when there
        /// is none, without calling tilesetFunc.
        /// </summary>
        private static T GetDetailsFromTileset<T>(IXRayDbContext context, Func<TileSet, T> tilesetFunc, T defaultIfError)
        {
            // Runs its own TileSets query on every call instead of taking the tile set as an
            // argument. It uses the same unordered FirstOrDefault as the constructor, so it picks
            // its row the same way the constructor does.
            var resultSet = context.TileSets.FirstOrDefault();

            // A missing tile set is the only case that yields defaultIfError. tilesetFunc is not
            // wrapped in a try block, so an exception thrown inside it goes straight to the caller
            // and is not replaced by the default.
            if (resultSet == null)
                return defaultIfError;

            // For the double? overload, T is double? and its default 0 becomes a double? holding
            // 0. A missing tile set and a null reading therefore both end as 0 after that
            // overload's ?? 0, while a reading of 2.5 comes back as 2.5. In the string overload, a
            // null string read from an existing tile set is returned as null, because only a
            // missing tile set maps to Unknown.
            return tilesetFunc(resultSet);
        }

        /// <summary>
        /// String values default to "Unknown" when there is no tile set.
        /// </summary>
        private static string GetDetailsFromTileset(IXRayDbContext context, Func<TileSet, string> tilesetFunc)
            => GetDetailsFromTileset(context, tilesetFunc, "Unknown");

        /// <summary>
        /// Nullable numbers become 0, both when there is no tile set and when the value read is
        /// null.
        /// </summary>
        private static double? GetDetailsFromTileset(IXRayDbContext context, Func<TileSet, double?> tilesetFunc)
            => GetDetailsFromTileset(context, tilesetFunc, 0) ?? 0;

        /// <summary>
        /// Builds the fixed list of labelled value generators, then appends the per-corner stage
        /// rows. Results are boxed to object so that values of any type can share one list.
        /// </summary>
        private static IReadOnlyCollection<Tuple<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>>
            GetGeneratorFunctions()
        {
            // Every entry uses the same four-parameter delegate type, so the constructor can run
            // them all in one loop. The explicit type arguments on Tuple.Create are needed because
            // a lambda with untyped parameters gives the compiler no delegate type to infer.
            // Value-type results such as numbers and row counts are boxed. A nullable value that
            // holds nothing boxes to null. The fixed entries keep the order written here, and that
            // order becomes the order of Details.
            var results = new List<Tuple<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>>
            {
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Project",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Project, Survey and Sample are passed through as
                                                                                                    // stored, with no ToString call. A null property
                                                                                                    // gives a null value in that row, not the Unknown
                                                                                                    // used for a missing tile set.
                                                                                                    return tileset
                                                                                                        .MineralogyProject;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Survey",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Same pass-through as Project. Whatever the tile
                                                                                                    // set holds, null included, becomes the row value,
                                                                                                    // boxed if it is a value type.
                                                                                                    return tileset
                                                                                                        .Survey;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Sample",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Passed through unchanged. Consumers of Details
                                                                                                    // receive the property's own type as an object and
                                                                                                    // must convert it themselves if they need text.
                                                                                                    return tileset
                                                                                                        .Sample;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Size Fraction",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Size Fraction and its weight are separate rows
                                                                                                    // read independently. Nothing here checks that a
                                                                                                    // weight is present when a fraction is, or the other
                                                                                                    // way round.
                                                                                                    return tileset
                                                                                                        .SizeFraction;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Size Fraction Weight%",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The weight is reported as stored. The % in the
                                                                                                    // label is only text, and no scaling to or from a
                                                                                                    // fraction is applied here.
                                                                                                    return tileset.
                                                                                                        SizeFractionWeight;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Replicate",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Replicate is passed through as stored, with no
                                                                                                    // conversion. Like the other plain rows it may be
                                                                                                    // null in Details when the tile set has no value.
                                                                                                    return tileset
                                                                                                        .Replicate;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Description",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The same Description also sets TileSetName, but
                                                                                                    // the two treat null differently. There a null
                                                                                                    // becomes Unknown, while this row keeps the null.
                                                                                                    // For a tile set without a description, TileSetName
                                                                                                    // reads Unknown and this row holds null.
                                                                                                    return tileset
                                                                                                        .Description;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Recipe Name",
                                                                                                GetRecipeName),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Acquisition Date",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Turned into text here, so the report gets a string
                                                                                                    // rather than the raw value.
                                                                                                    return tileset
                                                                                                        .MeasurementStartTime.
                                                                                                        ToString();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Elapsed Acquisition Time (seconds)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The elapsed time stored in the measurement
                                                                                                    // duration data comes first. The tile set's own
                                                                                                    // elapsed time is used when there is no duration row
                                                                                                    // or its seconds value is null.
                                                                                                    return context
                                                                                                            .MeasurementDurationData
                                                                                                            .FirstOrDefault()
                                                                                                            ?.AcquisitionDurationSeconds
                                                                                                        ?? tileset
                                                                                                            .ElapsedAcquisitionTime;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Classification Time (seconds)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Unlike the acquisition time above, this row has a
                                                                                                    // single source. It reads only the tile set and does
                                                                                                    // not consult MeasurementDurationData, so there is
                                                                                                    // no fallback and a missing value stays as stored.
                                                                                                    return tileset
                                                                                                        .ElapsedClassificationTime;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Last modified",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The parameterless ToString uses the default format
                                                                                                    // of the property's type. For a DateTime that is the
                                                                                                    // current culture's format, so the same database can
                                                                                                    // give different text on machines with different
                                                                                                    // regional settings.
                                                                                                    return tileset
                                                                                                        .LastModified.
                                                                                                        ToString();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("BSE Pixel Spacing",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Raw spacing in microns per pixel. This same value
                                                                                                    // is the multiplier in the two Acquisition Tile
                                                                                                    // microns rows below, so changing its source changes
                                                                                                    // those rows as well.
                                                                                                    return tileset
                                                                                                        .BsePixelSpacingMicrons;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("EDS Pixel Spacing",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The EDS spacing is reported here but is not used
                                                                                                    // in any of the conversions in this list. Only the
                                                                                                    // BSE spacing feeds the tile micron sizes.
                                                                                                    return tileset
                                                                                                        .EdsPixelSpacingMicrons;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("BSE Dwell Time (us)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Dwell times keep their stored units: microseconds
                                                                                                    // for BSE and milliseconds for EDS, as both the
                                                                                                    // labels and property names state. Nothing converts
                                                                                                    // them to a common unit, so the two numbers cannot
                                                                                                    // be compared directly. For example, 10 here means
                                                                                                    // 10 µs, while 10 in the EDS row means 10 ms.
                                                                                                    return tileset
                                                                                                        .BseDwellTimeMicroseconds;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("EDS Dwell Time (ms)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // EDS dwell time, passed through in milliseconds as
                                                                                                    // stored. It is not converted to match the
                                                                                                    // microsecond BSE row above.
                                                                                                    return tileset
                                                                                                        .EdsDwellTimeMilliseconds;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Measurement Mode",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The enum is reported by its name.
                                                                                                    return tileset
                                                                                                        .MeasurementMode.
                                                                                                        ToString();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Width (microns)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The overall size in microns is read from the tile
                                                                                                    // set. The overall size in pixels, two rows down,
                                                                                                    // comes from the stitch information, and no check
                                                                                                    // here ties the two sources together.
                                                                                                    return tileset
                                                                                                        .TotalHorizontalMicrons;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Height (microns)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Height in microns from the tile set, read
                                                                                                    // separately from the width, so the two need not
                                                                                                    // describe a square area.
                                                                                                    return tileset
                                                                                                        .TotalVerticalMicrons;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Width (pixels)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The pixel size of the whole stitched image comes
                                                                                                    // from the stitch information, not from the tile
                                                                                                    // set.
                                                                                                    return stitchInfo
                                                                                                        .StitchedImageSize
                                                                                                        .Width;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Height (pixels)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Width and height are read as two separate rows
                                                                                                    // from the same StitchedImageSize. Both use the
                                                                                                    // stitch information fetched once in the
                                                                                                    // constructor, so they describe the same stitched
                                                                                                    // image.
                                                                                                    return stitchInfo
                                                                                                        .StitchedImageSize
                                                                                                        .Height;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("# Classified Particles",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Row counts cover the whole table in this database.
                                                                                                    // They are not filtered by tile set.
                                                                                                    return context
                                                                                                        .GetRowCount<
                                                                                                            ParticleCompositionProperty
                                                                                                        >();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("# Grains",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Counts every Grain row in the database through the
                                                                                                    // context's generic row count. The value is whatever
                                                                                                    // type GetRowCount returns, boxed to object.
                                                                                                    return context.
                                                                                                        GetRowCount<Grain
                                                                                                        >();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Sample Type",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Returned without ToString, unlike Measurement
                                                                                                    // Mode. This row therefore holds the property's own
                                                                                                    // value rather than its text.
                                                                                                    return tileset.
                                                                                                        SampleType;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("# Measured Points",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Counts all MeasuredPoint rows. The # Classified
                                                                                                    // Points row next is a separate count of another
                                                                                                    // table, and neither total is derived from the
                                                                                                    // other.
                                                                                                    return context.
                                                                                                        GetRowCount<
                                                                                                            MeasuredPoint
                                                                                                        >();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("# Classified Points",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // PixelClassification rows, counted across the whole
                                                                                                    // table in the same way as the measured points
                                                                                                    // above.
                                                                                                    return context.
                                                                                                        GetRowCount<
                                                                                                            PixelClassification
                                                                                                        >();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "# Fiducials Stored",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Fiducial rows, counted across the whole table.
                                                                                                    // Like the other counts, this is reported even
                                                                                                    // though it is not tied to the summarised tile set.
                                                                                                    return context
                                                                                                        .GetRowCount<
                                                                                                            Fiducial>();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Acquisition Tile Width (microns)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Tile size in microns is the acquisition tile's
                                                                                                    // pixel count times the BSE pixel spacing. For
                                                                                                    // example, 1024 px at 0.25 µm per pixel gives 256
                                                                                                    // µm. It uses the BSE spacing, not the EDS spacing.
                                                                                                    return stitchInfo
                                                                                                            .AcquisitionTileSize
                                                                                                            .Width *
                                                                                                        tileset
                                                                                                            .BsePixelSpacingMicrons;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Acquisition Tile Height (microns)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Same conversion as the width: pixel height times
                                                                                                    // the BSE pixel spacing in microns.
                                                                                                    return stitchInfo
                                                                                                            .AcquisitionTileSize
                                                                                                            .Height *
                                                                                                        tileset
                                                                                                            .BsePixelSpacingMicrons;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Acquisition Tile Width (pixels)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Acquisition tile width in pixels, the same factor
                                                                                                    // used in the microns row above. Dividing that
                                                                                                    // microns value by this one gives back the BSE
                                                                                                    // spacing; for example, 256 µm over 1024 px gives
                                                                                                    // 0.25 µm per pixel.
                                                                                                    return stitchInfo
                                                                                                        .AcquisitionTileSize
                                                                                                        .Width;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Acquisition Tile Height (pixels)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Acquisition tile height in pixels, from the same
                                                                                                    // stitch information object. Width and height are
                                                                                                    // read independently, so a non-square tile such as
                                                                                                    // 1024 by 768 is reported as it is.
                                                                                                    return stitchInfo
                                                                                                        .AcquisitionTileSize
                                                                                                        .Height;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Stitched Tile Width (microns)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The stitched tile sizes come from the tile set's
                                                                                                    // stored values. The acquisition tile sizes above
                                                                                                    // come from the stitch information, so the two pairs
                                                                                                    // can differ.
                                                                                                    return tileset
                                                                                                        .TileWidthMicrons;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Stitched Tile Height (microns)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Stored height in microns. Unlike the acquisition
                                                                                                    // tile rows, it is not computed from pixels and
                                                                                                    // spacing.
                                                                                                    return tileset
                                                                                                        .TileHeightMicrons;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Stitched Tile Width (pixels)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Like the micron values, the pixel width is taken
                                                                                                    // straight from the tile set. None of the four
                                                                                                    // stitched tile rows is derived from another, so a
                                                                                                    // mismatch between them is reported as stored.
                                                                                                    return tileset
                                                                                                        .
                                                                                                        TileWidthPixels;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Stitched Tile Height (pixels)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Stitched tile pixel height, as stored on the tile
                                                                                                    // set and read independently of the width.
                                                                                                    return tileset
                                                                                                        .
                                                                                                        TileHeightPixels;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("BSE Threshold",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // BSE background threshold, passed through as
                                                                                                    // stored. The row label is a shorter form of the
                                                                                                    // property name.
                                                                                                    return tileset
                                                                                                        .
                                                                                                        BackgroundBseThreshold;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Beam KV",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Beam voltage, reported as stored. The property
                                                                                                    // name gives the unit as keV while the label says
                                                                                                    // KV, and no conversion is applied between them.
                                                                                                    return tileset
                                                                                                        .BeamVoltageKeV;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("SEM",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Microscope type, passed through without ToString.
                                                                                                    // The row holds the property's own value.
                                                                                                    return tileset
                                                                                                        .SemType;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("EDS detector",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Detector model, passed through as stored under the
                                                                                                    // EDS detector label.
                                                                                                    return tileset
                                                                                                        .
                                                                                                        XRayDetectorModel;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("EDS Mn Fwhm(kv)",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The Mn FWHM value as stored in keV, going by the
                                                                                                    // property name. The label writes the unit as kv,
                                                                                                    // and the number is not converted.
                                                                                                    return tileset
                                                                                                        .MnFWHMKeV;
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>("Tileset Guid",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // The Id is reported as text.
                                                                                                    return tileset.Id.
                                                                                                        ToString();
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "Skip Classify Edge Particles",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // A null setting is reported as the text "false", so
                                                                                                    // the row always has a value.
                                                                                                    return tileset
                                                                                                        .SkipEdgeParticles?.
                                                                                                        ToString() ??
                                                                                                        "false";
                                                                                                }),
                Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                "# Regions of interest",
                                                                                                (context, tileset,
                                                                                                 stitchInfo) =>
                                                                                                {
                                                                                                    // Reports the number of regions of interest stored
                                                                                                    // on the tile set.
                                                                                                    return tileset.
                                                                                                        RegionsOfInterest
                                                                                                        .Count;
                                                                                                })
            };

            // Add Stage positions
            foreach (var stagePosition in EnumExtensions.GetValues<CornerPosition>())
            {
                // None is not a real corner, so it gets no stage rows. Every other CornerPosition
                // value adds four rows, X, Y, Z and R, labelled with the enum name.
                if (stagePosition == CornerPosition.None)
                    continue;

                // Each pass appends four entries in the order X, Y, Z, R, so corners appear in the
                // order GetValues returns them. With n corner values other than None, the list
                // grows from 43 to 43 + 4n entries; for example, four corners give 59.
                results.AddRange(new[]
                {
                    Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                    $"Stage X {stagePosition}",
                                                                                                    (context, tileset,
                                                                                                     stitchInfo) =>
                                                                                                    {
                                                                                                        // The foreach variable is a fresh variable on each
                                                                                                        // pass, so each lambda keeps the corner it was built
                                                                                                        // for and does not see only the last one.
                                                                                                        var pos = tileset
                                                                                                            .StagePositions
                                                                                                            .FirstOrDefault(
                                                                                                                                sp =>
                                                                                                                                sp.
                                                                                                                                    CornerStagePosition ==
                                                                                                                                stagePosition);
                                                                                                        // When no stage position is stored for this corner,
                                                                                                        // the row gets the default of the coordinate's type
                                                                                                        // instead of being left out. That keeps the four
                                                                                                        // rows per corner in place.
                                                                                                        return pos?.X ??
                                                                                                               default;
                                                                                                    }),
                    Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                    $"Stage Y {stagePosition}",
                                                                                                    (context, tileset,
                                                                                                     stitchInfo) =>
                                                                                                    {
                                                                                                        // Each coordinate reader repeats the same lookup
                                                                                                        // instead of sharing one, so a corner's four rows
                                                                                                        // make four scans of StagePositions. If two stored
                                                                                                        // positions carry the same corner, the first one in
                                                                                                        // the collection supplies all four coordinates.
                                                                                                        var pos = tileset
                                                                                                            .StagePositions
                                                                                                            .FirstOrDefault(
                                                                                                                                sp =>
                                                                                                                                sp.
                                                                                                                                    CornerStagePosition ==
                                                                                                                                stagePosition);
                                                                                                        // As with X, a corner with no stored position gives
                                                                                                        // the coordinate type's default, which is 0 for a
                                                                                                        // numeric coordinate. That 0 cannot be told apart
                                                                                                        // from a real position at 0.
                                                                                                        return pos?.Y ??
                                                                                                               default;
                                                                                                    }),
                    Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                    $"Stage Z {stagePosition}",
                                                                                                    (context, tileset,
                                                                                                     stitchInfo) =>
                                                                                                    {
                                                                                                        // Z lookup, matching CornerStagePosition against the
                                                                                                        // corner captured from this pass of the loop.
                                                                                                        var pos = tileset
                                                                                                            .StagePositions
                                                                                                            .FirstOrDefault(
                                                                                                                                sp =>
                                                                                                                                sp.
                                                                                                                                    CornerStagePosition ==
                                                                                                                                stagePosition);
                                                                                                        // Missing corner falls back to the type's default,
                                                                                                        // in the same way as X and Y.
                                                                                                        return pos?.Z ??
                                                                                                               default;
                                                                                                    }),
                    Tuple.Create<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>(
                                                                                                    $"Stage R {stagePosition}",
                                                                                                    (context, tileset,
                                                                                                     stitchInfo) =>
                                                                                                    {
                                                                                                        // R lookup, the last of the four rows for this
                                                                                                        // corner. It uses the same captured corner and the
                                                                                                        // same first-match rule.
                                                                                                        var pos = tileset
                                                                                                            .StagePositions
                                                                                                            .FirstOrDefault(
                                                                                                                                sp =>
                                                                                                                                sp.
                                                                                                                                    CornerStagePosition ==
                                                                                                                                stagePosition);
                                                                                                        // A missing position gives the default here too, so
                                                                                                        // each corner always contributes exactly four
                                                                                                        // values.
                                                                                                        return pos?.R ??
                                                                                                               default;
                                                                                                    })
                });
            }
            // The List itself is returned behind a read-only interface. Its only holder is the
            // static readonly field, and the class never adds to it after this point, so the row
            // table stays fixed for every instance.
            return results;
        }

        /// <summary>
        /// Built once, when the class is first used, and shared by every instance. Its order is the
        /// order of rows in Details. Each entry pairs a report label with a function that reads
        /// that value from the context, the first tile set and its stitch information.
        /// </summary>
        private static readonly IReadOnlyCollection<Tuple<string, Func<IXRayDbContext, TileSet, IStitchInformation, object>>> generatorFunctions = GetGeneratorFunctions();

        /// <summary>
        /// The rows as label and value pairs, in the order the generators were listed.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, object>> Details => _values;

        /// <summary>
        /// The description of the summarised tile set, or "Unknown".
        /// </summary>
        public string TileSetName { get; }

        /// <summary>
        /// Filled only by the constructor. Details returns this same list typed as IReadOnlyList,
        /// so callers can read the rows in order without being handed an Add method.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> _values = new List<KeyValuePair<string, object>>();
    }
}
