/*
 * Hands out one reader-writer lock per file path, all using the recursion policy given at
 * construction. Paths are keyed by their lowercased full path, so different spellings of the same
 * file share a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Rendario.Applications.WelterenMineral.Utils;

// ReSharper disable once CheckNamespace
namespace Rendario.Applications.WelterenMineral.Database
{
    public class LockSynchroniser
    {
        private readonly ConcurrentDictionary<string, ReaderWriterLockSlimTrace> _locks = new ConcurrentDictionary<string, ReaderWriterLockSlimTrace>();
        private readonly LockRecursionPolicy _lockRecursionPolicy;

        public LockSynchroniser(LockRecursionPolicy lockRecursionPolicy)
        {
            _lockRecursionPolicy = lockRecursionPolicy;
        }

        public ReaderWriterLockSlimTrace GetOrCreateLock(string path)
        {
            try
            {
                // With a working folder of C:\App, "Data\A.DB" and "c:\app\data\a.db" both become
                // "c:\app\data\a.db".
                var fullPath = Path.GetFullPath(path).ToLowerInvariant();
                // TryAdd keeps an existing entry, so a lock built here is discarded when the path
                // is already present. The indexer then returns the stored lock.
                _locks.TryAdd(fullPath, new ReaderWriterLockSlimTrace(new ReaderWriterLockSlim(_lockRecursionPolicy)));
                return _locks[fullPath];
            }
            catch (IOException e)
            {
                // Path errors surface to callers as ArgumentException, with the IOException kept
                // as the inner exception.
                throw new ArgumentException("Invalid Path", e);
            }

        }
    }
}
