/*
 * Implements a progress display that discards everything it is given: state changes, progress,
 * state text, preview images and cancel requests are all ignored.
 */
using Rendario.Applications.WelterenMineral.BasicTypes;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using System.Threading;

namespace WelterenMineralModel
{
    public class NullProgressDisplay : IProgressDisplay
    {
        public void SetProgressState(IProgressState newState)
        {

        }

        public IProgressState GetProgressState()
        {
            // Returns null, so a caller that reads the state back must handle null.
            return null;
        }

        public void CheckIfCancelIsPending()
        {
            
        }

        public void UpdatePreviewImage(System.Drawing.Bitmap previewImage)
        {
            
        }

        #region ICancellable
        //Not a cancellable request.

        public CancellationToken CancellationToken { get; }

        #endregion


        #region IProgressDisplay

        public string CurrentStateText { get; set; }
        public void UpdateProgress(double percentComplete)
        {
        }

        public void UpdateStateText(int value)
        {
        }

        public void UpdateStateText(string value)
        {
        }

        /// <summary>
        /// Nothing is cancelled here, and CancellationToken is never set, so it stays the default
        /// token, which cannot be cancelled.
        /// </summary>
        public void RequestCancel()
        {
        }


        #endregion
    }
}
