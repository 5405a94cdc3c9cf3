using System;
using System.Drawing;
using System.Threading.Tasks;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Provides viewer interaction.  Currently used by the Area Selection and Image Capture functions to coordinate
    /// the starting and ending of the particular actions and to assemble the information which results from those actions
    /// (areas selected, images captured, etc.
    /// </summary>
    public interface IViewerInteractionService
    {
        /// <summary>
        /// Returns a task that completes with the image; maxImageSize sets the upper bound on the
        /// image size.
        /// </summary>
        System.Threading.Tasks.Task<ImageFromViewerRegionDetails> RequestImageFromAreaSelection(int maxImageSize);
        /// <summary>
        /// Returns a task that completes with the details of the selected region.
        /// </summary>
        System.Threading.Tasks.Task<AreaSelectionDetails> RequestRegionFromViewer();
        /// <summary>
        /// This request returns nothing; its result arrives later through FreeHandLineComplete.
        /// </summary>
        void RequestFreeHandCoordinateLine();
        void RequestResetToDefaultControl();
        /// <summary>
        /// optionalGraphic may be null, and the result arrives through StagePointSelectionComplete.
        /// </summary>
        void RequestStagePoint(StagePointGraphic optionalGraphic = null);
        /// <summary>
        /// These are settable delegate properties rather than events, so assigning one replaces
        /// every existing handler; use += to add a handler instead.
        /// </summary>
        System.EventHandler AreaSelectionRequested { get; set; }
        System.EventHandler<ViewerImageCreationEventArgs> CreateImageFromViewerRegionRequested { get; set; }
        System.EventHandler FreeHandLineRequested { get; set; }
        System.EventHandler ResetToDefaultControlRequested { get; set; }
        System.EventHandler<StagePointGraphic> StagePointRequested { get; set; }
        System.EventHandler<AreaSelectionDetails> AreaSelectionComplete { get; set; }
        System.EventHandler<Bitmap> ImageCreationComplete { get; set; }
        System.EventHandler<FreeHandStageCoordinateEventArgs> FreeHandLineComplete { get; set; }
        System.EventHandler<ViewerStagePositionEventArgs> StagePointSelectionComplete { get; set; }
    }
}
