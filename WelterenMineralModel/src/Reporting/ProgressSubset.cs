/*
 * Maps a child operation's 0–100 progress onto a slice of a parent progress display and passes
 * every other call straight through to that display unchanged. Only UpdateProgress is changed: it
 * rescales the value before forwarding it. State, state text, cancellation, preview images and
 * cancel requests all go directly to the wrapped display. Because the class both implements and
 * wraps IProgressDisplay, one subset can wrap another to split a slice further.
 */
using System.Drawing;
using System.Threading;
using Rendario.Applications.WelterenMineral.BasicTypes;

namespace WelterenMineralModel.Reporting
{
    public class ProgressSubset : IProgressDisplay
    {
        private readonly IProgressDisplay _progressDisplay;
        private readonly double _startPercent;
        /// <summary>
        /// _startPercent is where the slice begins and _range is how wide it is, both in the parent
        /// display's percent units.
        /// </summary>
        private readonly double _range;

        public ProgressSubset(IProgressDisplay progressDisplay, double startPercent, double range)
        {
            _progressDisplay = progressDisplay;
            _startPercent = startPercent;
            _range = range;
        }

        public void UpdateProgress(double percentComplete)
        {
            // The child's percent is scaled to the slice width. For example, with start 40, range
            // 20 and a child value of 50, this gives 50 * 20 / 100 = 10, and the parent receives
            // 50. Nothing clamps the value, so a child value of 150 would send 70, past the
            // slice's end.
            var localPercentageComplete = percentComplete * _range / 100d;
            _progressDisplay.UpdateProgress(_startPercent + localPercentageComplete);
        }

        public void SetProgressState(IProgressState newState)
        {
            _progressDisplay.SetProgressState(newState);
        }

        public IProgressState GetProgressState()
        {
            return _progressDisplay.GetProgressState();
        }

        public void UpdateStateText(int value)
        {
            _progressDisplay.UpdateStateText(value);
        }

        public void UpdateStateText(string value)
        {
            _progressDisplay.UpdateStateText(value);
        }

        public string CurrentStateText
        {
            get => _progressDisplay.CurrentStateText;
            set => _progressDisplay.CurrentStateText = value;
        }

        /// <summary>
        /// Returns the wrapped display's token.
        /// </summary>
        public CancellationToken CancellationToken => _progressDisplay.CancellationToken;

        /// <summary>
        /// Forwards to the wrapped display.
        /// </summary>
        public void CheckIfCancelIsPending()
        {
            _progressDisplay.CheckIfCancelIsPending();
        }

        public void UpdatePreviewImage(Bitmap previewImage)
        {
            _progressDisplay.UpdatePreviewImage(previewImage);
        }

        public void RequestCancel()
        {
            _progressDisplay.RequestCancel();
        }
    }
}
