/*
 * Holds at most one read-write access guard for the mineral reference database and one for the
 * xray database, each paired with the file name it guards. Adding the file that is already guarded
 * does nothing, while adding a different file disposes the old guard before creating the new one.
 * All guard swaps happen under one lock object. RemoveExistingXrayDatabaseLocks releases only the
 * xray guard and returns its file name. Dispose releases both guards.
 */
using System;
using Rendario.Applications.WelterenMineral.Utils;
using System.IO;

namespace Rendario.Applications.WelterenMineral.Database
{
    public class DatabaseLocking : IDatabaseLocking
    {
        private readonly object _lockObj;
        private Tuple<string, EnsureFileHasReadWriteAccess> _mineralReferenceLock;
        private Tuple<string, EnsureFileHasReadWriteAccess> _xrayDatabaseLock;

        public DatabaseLocking()
        {
            _lockObj = new object();
        }

        private void AddDatabaseLock(string dbFilename, ref Tuple<string, EnsureFileHasReadWriteAccess> currentLock)
        {
            // The check runs before taking the lock and ignores case, so "C:\Data\A.db" and
            // "c:\data\a.db" count as the same file and keep the existing guard.
            if (currentLock != null && currentLock.Item1.Equals(dbFilename, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            lock (_lockObj)
            {
                if (currentLock != null)
                {
                    // The old guard is disposed before the new one is built, so a slot never holds
                    // two guards at once.
                    currentLock.Item2.Dispose();
                    currentLock = null;
                }

                currentLock = new Tuple<string, EnsureFileHasReadWriteAccess>(dbFilename,
                                                                                  new EnsureFileHasReadWriteAccess(
                                                                                      dbFilename));
            }
        }

        public void AddMineralReferenceDatabase(string dbFilename)
        {
            // A missing file is ignored and leaves any existing guard in place.
            if (!File.Exists(dbFilename))
            {
                return;
            }
            AddDatabaseLock(dbFilename, ref _mineralReferenceLock);
        }

        public void AddXrayDatabase(string dbFilename)
        {
            if (!File.Exists(dbFilename))
            {
                return;
            }
            AddDatabaseLock(dbFilename, ref _xrayDatabaseLock);
        }

        public string RemoveExistingXrayDatabaseLocks()
        {
            lock (_lockObj)
            {
                if (_xrayDatabaseLock == null)
                {
                    // Returns null when no xray guard is held, so callers can tell there was
                    // nothing to release.
                    return null;
                }
                var originalFile = _xrayDatabaseLock.Item1;
                _xrayDatabaseLock.Item2.Dispose();
                _xrayDatabaseLock = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();

                return originalFile;
            }
        }

        public void Dispose()
        {
            lock (_lockObj)
            {
                if (_mineralReferenceLock != null)
                {
                    _mineralReferenceLock.Item2.Dispose();
                }
                _mineralReferenceLock = null;
                // Monitor locks are reentrant, so taking _lockObj again inside this call on the
                // same thread does not deadlock.
                RemoveExistingXrayDatabaseLocks();
            }
        }
    }
}
