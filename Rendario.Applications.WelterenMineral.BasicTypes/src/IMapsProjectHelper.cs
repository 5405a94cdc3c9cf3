/*
 * Declares a check for X-ray data per layer and a factory for processed results. It also lists the
 * states that say whether results can be created and what already exists on disk. A delegate
 * builds such a factory from a measurement data source.
 */
using System;
using Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.Measurements;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public interface IMapsProjectHelper
    {
        bool XrayDataExistsForLayer(Guid guid, string projectPath);
    }

    public interface IProcessedResultsFactory
    {
        ProcessedResultsCreation CanCreate { get; }

        Rendario.Applications.WelterenMineral.BasicTypes.ProcessedResults.IProcessedResults Create(MineralDatabase.IMineralDatabase mineralDatabase,
            MineralDatabase.IElementDatabase elementDatabase,
            Tuple<Models.RecipeId, string> classifiedRecipe,
            Report.IBseReporting porosityReporting);
        string DataFolder { get; }
        /// <summary>
        /// keepUnchangingFiles defaults to true, so callers that omit it keep those files.
        /// </summary>
        void DeleteResults(bool keepUnchangingFiles = true);
    }

    public enum ProcessedResultsCreation
    {
        CanCreate,
        CannotCreateBecauseDataIsUnavailable,
        CannotCreateBecauseDataIsCorrupt,
        CannotCreateBecauseMineralDataIsMissing,
        CannotCreateBecauseMineralFolderFileStructureHasChanged,
        // The state of results already on disk, and what to do with them.
        Unprocessed,
        Partial,
        PartialSpectralMatchOnly,
        PartialMineralMapOnly,
        Complete,
        NeverClassified,
        Corrupt,
        NoClassifiedConstituentsPresent,
        Incompatible,
        Incomplete,
        /// <summary>
        /// These last three values name an action to take rather than a state found.
        /// </summary>
        DeletePreviousAndCreate,
        SkipIfResultsExist,
        SkipAndContinue
    }

    public delegate IProcessedResultsFactory ProcessedResultsFactoryFactory(IMeasurementDataSource measurementDataSource);
}
