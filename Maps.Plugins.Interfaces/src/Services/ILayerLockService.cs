using System;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// This is an internal service only intended to be used to communicate through the MAPS core Application. 
    /// It is not meant to be used by any plugin.
    /// </summary>
    public interface ILayerLockService
    {
        /// <summary>
        /// Gets the lock associated with the key which identifies specific structures in the data structure.
        /// </summary>
        /// <param name="key">The key may either be a ILayer.LayerGuid - or a specific key identifying 
        /// structures in an Image or CoordinateSystem. Always use GetLock() to retrieve this key to
        /// maintain flexibility for layout changes of the data structures.</param>
        /// <returns></returns>
        ILock this[Guid key] { get; }
        
        /// <summary>
        /// Raised when a lock given out by this[key] changes.
        /// </summary>
        event EventHandler<LockChangedEventArgs> LockChanged;
    }
}
