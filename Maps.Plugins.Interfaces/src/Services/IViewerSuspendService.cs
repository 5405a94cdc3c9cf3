/*
 * Suspends viewer drawing until the returned handle is disposed, tagged with the name of the
 * requesting action.
 */
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface IViewerSuspendService
    {
        IDisposable SuspendDrawing(string actionRequestingLock);
    }
}
