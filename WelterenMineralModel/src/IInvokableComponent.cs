/*
 * Declares something that can run a delegate through Invoke and exposes an Owner; T is covariant.
 */
using System;

namespace Rendario.Applications.WelterenMineral.ProcessingTypes
{
    public interface IInvokableComponent<out T>
    {
        bool InvokeRequired { get; }

        T Owner { get; }

        object Invoke(Delegate method);

        object Invoke(Delegate method, params object[] args);
    }
}
