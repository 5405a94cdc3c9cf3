/*
 * Defines a system-wide lock taken per key object. Lock returns a disposable handle, and
 * IsLockedBy reports whether a specific key holds the lock.
 */
using System;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ISystemLockService
    {
        IDisposable Lock(object key);
        bool IsLocked { get; }
        event EventHandler IsLockedChanged;
        bool IsLockedBy(object key);
    }
}
