/*
 * Defines a lock on layer data. Each acquiring method returns an IDisposable handle that suits a
 * using block. The WaitFor variants take a TimeSpan timeout, and the LayerPermission variants
 * scope the lock to the given permissions. IsLockedChanged carries LockChangedEventArgs.
 */
using System;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Interfaces.Services
{
    public interface ILock
    {
        IDisposable Lock();
        IDisposable LockFor(LayerPermission permissions);
        IDisposable ExclusiveLock();
        IDisposable WaitForLock(TimeSpan timeout);
        IDisposable WaitForLock(TimeSpan timeout, LayerPermission permissions);
        IDisposable WaitForExclusiveLock(TimeSpan timeout);
        bool IsLocked { get; }
        bool IsLockedFor(LayerPermission permissions);
        event EventHandler<LockChangedEventArgs> IsLockedChanged;
    }
}
