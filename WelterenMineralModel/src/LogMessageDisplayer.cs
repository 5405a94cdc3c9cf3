/*
 * Implements a message displayer that shows no UI. Each message is appended as text to an
 * in-memory log, and dialogs return fixed answers (OK, Yes) so callers carry on without user
 * input. Busy-message and progress calls do nothing.
 */
using System;
using System.Text;
using System.Threading;
using Rendario.Applications.WelterenMineral.ProcessingTypes;
using Rendario.Applications.WelterenMineral.Utils;
using System.Windows.Forms;

namespace WelterenMineralModel
{
    public class LogMessageDisplayer : IMessageDisplayer
    {
        public StringBuilder MessageLog { get; private set; }

        public LogMessageDisplayer()
        {
            MessageLog = new StringBuilder();
        }
        
        /// <summary>
        /// Appends "caption: text" and then a newline. A null caption drops the prefix, a null text
        /// leaves only the caption, and both null still add an empty line. Returns OK whatever
        /// buttons are passed.
        /// </summary>
        public DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner = null)
        {
            if(caption != null)
            {
                MessageLog.Append(caption);
                MessageLog.Append(": ");
            }

            if(text != null)
            {
                MessageLog.Append(text);
            }

            MessageLog.Append(Environment.NewLine);

            return DialogResult.OK;
        }

        public void ShowMessage(string text, string caption = null)
        {
            ShowMessage(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void ShowBusyMessage(string caption, string text, bool useProgress, CancellationTokenSource cts = null)
        {
            
        }

        public void SetBusyProgress(int percentage)
        {
           
        }

        public void CloseBusyMessage()
        {
            
        }

        /// <summary>
        /// Always answers Yes, so every confirmation is accepted.
        /// </summary>
        public DialogResult ShowConfirmationDialog<T>(IWinFormColourTheme colourTheme, IWin32Window owner = null,
                                                      IInvokableComponent<T> invokableComponent = null)
        {
            return DialogResult.Yes;
        }
    }
}
