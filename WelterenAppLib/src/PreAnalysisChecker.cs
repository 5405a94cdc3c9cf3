/*
 * Checks before analysis that mineral pyramid tile paths under a processed-data folder stay below
 * the 260-character path limit. Check keeps a read-only mineral reference database context open
 * only while the verification runs. The verification loads the recipe's reference data for the
 * given SEM configuration, picks the variation with the longest description and builds the path of
 * a deep tile in that variation's mineral pyramid. Failure is reported only by exception:
 * InvalidDatasetException when the reference data fails validation, and PathTooLongException when
 * the built path is too long.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.BasicTypes.Models;
using Rendario.Applications.WelterenMineral.Database;
using Rendario.Applications.WelterenMineral.Database.MineralReferenceData;
using Rendario.Applications.WelterenMineral.Utils.Databases;
using Rendario.Common.Pyramid;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using WelterenMineralModel.Classification.Pyramids;
using WelterenMineralModel.Measurements;

namespace WelterenAppLib
{
    public class PreAnalysisChecker : IPreAnalysisChecker
    {
        private readonly IMineralReferenceDataLoaderFactory _mineralReferenceDataLoaderFactory;
        private readonly IMineralReferenceDbContextFactory _mreContextFactory;


        public PreAnalysisChecker(IMineralReferenceDataLoaderFactory mineralReferenceDataLoaderFactory,
                                  IMineralReferenceDbContextFactory mreContextFactory)
        {
            _mineralReferenceDataLoaderFactory = mineralReferenceDataLoaderFactory;
            _mreContextFactory = mreContextFactory;
        }

        public void Check(string dataFolder, RecipeId recipeId, ISemConfiguration measurementSemConfiguration)
        {
            using (var mreDbContext = _mreContextFactory.Connect(DbConnectMode.ReadOnly))
            {
                VerifyProjectFolderLengthForAnalysisResults(dataFolder, recipeId, measurementSemConfiguration, mreDbContext);
            }
        }

        private void VerifyProjectFolderLengthForAnalysisResults(string processedFolder,
                                                        RecipeId recipeId, ISemConfiguration semConfiguration, 
                                                        IMreDbContext mreDbContext)
        {
            var pyramidDataPaths = new PyramidDataPaths(processedFolder);
            // first check that we are not going overboard with the prefix folders
            var parameters = new ImagePyramid.PyramidParameters
            {
                FilePathTemplate = "l_{l}\\c_{c}\\tile_{r}.tif",
                ImageSize = new Size(1000000, 1000000), // arbitrary, should be larger than any image
                TileSize = new Size(1024, 1024), // multiple of 16 is a definite requirement
                Step = 1,
                ImagePos = new Point(0, 0),
            };

            var mrdLoader = _mineralReferenceDataLoaderFactory.CreateFromMineralReferenceDatabase();
            var mrd = mrdLoader.LoadRecipeAndComputeVariations(mreDbContext, recipeId, semConfiguration);
            // The loader's ValidationError text becomes the inner InvalidDataException, so the
            // cause travels with the dataset exception.
            if (mrd.ValidationError != null)
            {
                throw new InvalidDatasetException(string.Format("Unable to retrieve mineral reference data for SEM configuration {0}",semConfiguration), 
                                                  new InvalidDataException(mrd.ValidationError));
            }
            // Keeps the variation with the longest Description, since that name becomes part of
            // the pyramid path. On equal lengths the later variation wins: with lengths 4, 9 and
            // 9, the result is the second 9-character description.
            var longestVariationName = mrd.MineralDatabaseVariations.Aggregate(mrd.MineralDatabaseVariations.FirstOrDefault(), 
                                                                                        (max, cur) => max.Description.Length > cur.Description.Length ? max : cur);

            IPyramidInfo pyramidInfo = new PyramidInfo(
                                             pyramidDataPaths.PathToMineralPyramid(longestVariationName.Description), parameters);
            // Large tile indices make each number formatted into the template wide, so the
            // resulting path approximates the longest one this pyramid layout would produce.
            var file = pyramidInfo.PathToTile(99, 999, 999);
            // 260 is the Windows MAX_PATH limit, which includes the terminating null, so a path of
            // exactly 260 characters is already rejected.
            const int maxPath = 260;
            if (file.Length >= maxPath)
                throw new PathTooLongException();
        }
    }
}
