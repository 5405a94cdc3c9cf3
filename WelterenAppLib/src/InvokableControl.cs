/*
 * Wraps a WinForms Control so callers can check InvokeRequired and marshal delegates through it;
 * with a null control, InvokeRequired is false and both Invoke overloads return null without
 * running the delegate.
 */
using System;
using System.Windows.Forms;
using Rendario.Applications.WelterenMineral.ProcessingTypes;

namespace WelterenAppLib
{
    public class InvokableControl : IInvokableComponent<Control>
    {
        public InvokableControl(Control control)
        {
            Owner = control;
        }

        public bool InvokeRequired => Owner?.InvokeRequired ?? false;

        public Control Owner { get; }

        public object Invoke(Delegate method)
        {
            return Owner?.Invoke(method) ?? null;
        }

        public object Invoke(Delegate method, params object[] args)
        {
            return Owner?.Invoke(method, args) ?? null;
        }
    }
}
