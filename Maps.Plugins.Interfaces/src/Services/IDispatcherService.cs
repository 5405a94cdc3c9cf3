/*
 * Passes delegates with arguments to Invoke or BeginInvoke; BeginInvoke also has an overload that
 * takes a plain Action.
 */
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IDispatcherService
    {
        void Invoke(Delegate method, params object[] args);
        void BeginInvoke(Delegate method, params object[] args);
        void BeginInvoke(Action method);
    }
}
