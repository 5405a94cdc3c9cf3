using System;
using System.Threading;

namespace WelterenMineralModel.Reporting
{
    /// <summary>
    /// Interface for finding Project and Tilesets and returning <see cref="ProjectInfo">ProjectInfo</see>
    /// </summary>
    public interface IProjectFinder
    {
        /// <summary>
        /// Returns ProjectInfo
        /// containing details about a found Tileset or AnalysisGroup,
        /// and is an IOuput interface for the SearchingUI
        /// </summary>
        /// <returns>ProjectInfo containing details about a Tileset or AnalaysisGroup</returns>
        IObservable<ProjectInfo> GetProjectInfo(bool reportingInfo);

        /// <summary>
        /// Running counts of datasets skipped during a search, one per failure reason, so the
        /// caller can report them once the observable completes.
        /// </summary>
        int CorruptDatasetsFound { get; }

        int OldIncompatibleDatasetsFound { get; }

        int FutureDatasetsFound { get; }

        int MissingSvgDatasetsFound { get; }

        /// <summary>
        /// When true, only classified datasets are returned; the factory's classifiedOnly argument
        /// sets its initial value.
        /// </summary>
        bool FindClassifiedOnly { get; set; }
    }

    /// <summary>
    /// Creates a finder for one directory; the token lets a long search be cancelled.
    /// </summary>
    public delegate IProjectFinder ProjectFinderFactory(string directory, CancellationToken token, bool classifiedOnly);
}
