using System.Drawing;
using System.Threading;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    /// <summary>
    /// Interface for displaying progress on the UI. This allows
    /// backend tasks to report their progress more easily.
    /// </summary>
    public interface IProgressDisplay
    {
        /// <summary>
        /// Sets the progress to the specified value.
        /// </summary>
        /// <param name="newState">The new progress state</param>
        void SetProgressState(IProgressState newState);

        /// <summary>
        /// Returns the current state, so it can be saved now and restored later with
        /// SetProgressState.
        /// </summary>
        IProgressState GetProgressState();
        
        /// <summary>
        /// Updates the progress to the specified value.
        /// </summary>
        /// <param name="percentComplete">The percent (0-1 scale) complete.</param>
        void UpdateProgress(double percentComplete);

        /// <summary>
        /// Updates the state text with the specific value.
        /// </summary>
        /// <param name="value">The value.</param>
        void UpdateStateText(int value);

        /// <summary>
        /// Updates the state text with the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        void UpdateStateText(string value);

        /// <summary>
        /// The state text shown now.
        /// </summary>
        string CurrentStateText { get; set; }

        /// <summary>
        /// Determines the cancel is still pending.
        /// 
        /// When detected it should cause a UserCancelledException 
        /// to be thrown
        /// </summary>
        void CheckIfCancelIsPending();

        /// <summary>
        /// Provides an preview image.
        /// </summary>
        /// <param name="previewImage">Preview image</param>
        void UpdatePreviewImage(Bitmap previewImage);

        /// <summary>
        /// Token that lets long-running work observe a cancellation request.
        /// </summary>
        CancellationToken CancellationToken { get; }

        /// <summary>
        /// Asks for the running work to stop. Cancellation is cooperative, so work stops only when
        /// it next checks the token or calls CheckIfCancelIsPending.
        /// </summary>
        void RequestCancel();
    }
}
