using System;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Autosave stays suspended until the returned handle is disposed.
    /// </summary>
    public interface IProjectAutoSaveService
    {   
        /// <summary>
        /// Suspends Auto Save until the Disposable Arguement is released
        /// </summary>
        /// <param name="descriptionWhy">This is an optional string that is logged to the trace with the intended reason for supensing project autosave</param>
        /// <returns>Suspension Disposable</returns>
        IDisposable SuspendProjectAutoSave(string descriptionWhy);
    }
}
