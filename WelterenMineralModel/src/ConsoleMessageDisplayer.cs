/*
 * Stands in for a message box and busy indicator by writing to the console and returning fixed
 * answers without prompting. The busy caption from ShowBusyMessage is kept so CloseBusyMessage can
 * name the operation it ends.
 */
using System.Windows.Forms;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;

namespace WelterenMineralModel
{
    public class ConsoleMessageDisplayer : IMessageDisplayer
    {
        private string _busyCaption;

        public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner = null)
        {
            // A null caption prints only the text; otherwise the output reads "caption: text".
            if(caption != null)
                System.Console.WriteLine("{0}: {1}", caption, text);
            else
                System.Console.WriteLine("{0}", text);
            // Always OK, whatever buttons were requested, so callers continue as if the user
            // agreed.
            return DialogResult.OK;
        }

        public void ShowMessage(string text, string caption = null)
        {
            ShowMessage(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowBusyMessage(string caption, string text, bool useProgress, System.Threading.CancellationTokenSource cts = null)
        {
            _busyCaption = caption;
            System.Console.WriteLine("Started {0}: {1}", caption, text);
        }

        public void SetBusyProgress(int percentage)
        {
        }

        /// <summary>
        /// Prints the caption stored by the latest ShowBusyMessage; before any such call it is
        /// null.
        /// </summary>
        public void CloseBusyMessage()
        {
            System.Console.Write("Finished {0}", _busyCaption);
        }

        public DialogResult ShowConfirmationDialog<T>(IWinFormColourTheme colourTheme, IWin32Window owner = null, IInvokableComponent<T> invokableComponent = null)
        {
            // Every confirmation is answered Yes; the theme, owner and component are not used.
            return DialogResult.Yes;
        }  
    }
}
