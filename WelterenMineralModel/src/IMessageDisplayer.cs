/*
 * Declares the UI messaging that processing code calls: WinForms message boxes that return a
 * DialogResult, a busy message with optional percentage progress and a cancellation source, and a
 * themed confirmation dialog.
 */
using System.Threading;
using System.Windows.Forms;
using Rendario.Applications.WelterenMineral.Utils;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    public interface IMessageDisplayer
    {
        DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner = null);

        void ShowMessage(string text, string caption = null);

        /// <summary>
        /// QemScanDataSource pairs this call with CloseBusyMessage around a database migration.
        /// </summary>
        void ShowBusyMessage(string caption, string text, bool useProgress = false, CancellationTokenSource cts = null);

        void SetBusyProgress(int percentage);

        void CloseBusyMessage();

        DialogResult ShowConfirmationDialog<T>(IWinFormColourTheme colourTheme, IWin32Window owner = null, IInvokableComponent<T> invokableComponent = null);
    }
}
