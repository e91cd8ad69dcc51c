/*
 * Owns one SoDb instance behind an async reader-writer lock and hands it out only together with a
 * lock handle. LockDbForRead and LockDbForWrite acquire the lock, wrap its release in a
 * CountedIDisposable and keep each handle in a list, so CloseDb can release handles callers still
 * hold. InitDb opens or reopens the database under the write lock and subscribes static handlers
 * that forward each database event to SoDbManager.SharedInstance.BroadcastEvent, keyed by the
 * library Uuid. CloseDb purges outstanding handles, takes the write lock, closes the database,
 * unsubscribes and sets Db to null, so a later InitDb builds a fresh SoDb.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using KPreisser;
using Serilog;

namespace SoDbLib
{
    public class SoDbLockWrap
    {
        /// <summary>
        /// Release handle that remembers whether it has been disposed, which lets the lock lists
        /// drop spent entries and lets CloseDb skip them.
        /// </summary>
        private class CountedIDisposable : IDisposable
        {
            private readonly AsyncReaderWriterLockSlimExtension.IDisposableLock _lock;

            public bool IsDisposed { get; private set; }

            /// <summary>
            /// The lock is released once; a handle purged by CloseDb may still be disposed by its
            /// owner later.
            /// </summary>
            public void Dispose()
            {
                // The flag is tested and set under the monitor so two racing Dispose calls cannot
                // both release; the release itself happens outside it.
                lock (this)
                {
                    if (IsDisposed) return;
                    IsDisposed = true;
                }
                _lock.Dispose();
            }

            public CountedIDisposable(AsyncReaderWriterLockSlimExtension.IDisposableLock l)
            {
                _lock = l;
                IsDisposed = false;
            }
        }
        #region DB

        private SoDb Db { get; set; }
        public string UserDbPath { get; private set; }
        public string Uuid { get; }
        public string ShortUuid { get; }
        /// <summary>
        /// Guards Db: readers share it, and a writer excludes everyone else.
        /// </summary>
        private readonly AsyncReaderWriterLockSlim _rwLock;
        /// <summary>
        /// Set only after a successful Db.Init and cleared by CloseDb; while it is true InitDb
        /// returns early.
        /// </summary>
        private bool _inited;
        /// <summary>
        /// Handles given out and not yet pruned; each list also serves as its own monitor.
        /// </summary>
        private readonly List<CountedIDisposable> _readLocks = new List<CountedIDisposable>();
        private readonly List<CountedIDisposable> _writeLocks = new List<CountedIDisposable>();

        internal SoDbLockWrap(string path)
        {
            UserDbPath = path;
            // Only constructed here, since SoDb.Init is left to InitDb. Uuid and ShortUuid are
            // captured once and stay fixed even if Db is replaced later.
            Db = new SoDb(path);
            Uuid = Db.Uuid;
            ShortUuid = Db.ShortUuid;
            _rwLock = new AsyncReaderWriterLockSlim();
        }

        public IDisposable LockDbForRead(out SoDb dbOut)
        {
            lock (_readLocks)
            {
                // Drops handles already disposed; i-- re-examines the index that the next element
                // slid into after RemoveAt.
                for (var i = 0; i < _readLocks.Count; i++)
                {
                    if (!_readLocks[i].IsDisposed) continue;
                    _readLocks.RemoveAt(i);
                    i--;
                }

            }

            Log.Debug($"LockDbForRead|Count: {_readLocks.Count}");
            // The wait for the read lock happens outside the list monitor, so a blocked reader
            // does not stop others from pruning or CloseDb from purging.
            var newLock = new CountedIDisposable(_rwLock.GetReadLock());
            lock (_readLocks)
            {
                _readLocks.Add(newLock);
            }
            Log.Debug($"ReadLockAcquired");
            // Db is null while the database is closed or after a failed init, and callers receive
            // it as is.
            dbOut = Db;
            return newLock;
        }

        public IDisposable LockDbForWrite(out SoDb dbOut)
        {
            lock (_writeLocks)
            {
                for (var i = 0; i < _writeLocks.Count; i++)
                {
                    if (!_writeLocks[i].IsDisposed) continue;
                    _writeLocks.RemoveAt(i);
                    i--;
                }

            }
            Log.Debug($"LockDbForWrite|Count: {_writeLocks.Count}");
            // Same pattern as the read path; the write lock waits until all read handles and any
            // other write handle are released.
            var newLock = new CountedIDisposable(_rwLock.GetWriteLock());
            lock (_writeLocks)
            {
                _writeLocks.Add(newLock);
            }
            Log.Debug($"WriteLockAcquired");
            dbOut = Db;
            return newLock;
        }

        private static void SoDatabase_DbSmartGroupUpdated(object sender, SoDb.DbSmartGroupArgs e)
        {
            var db = sender as SoDb;
            if (db != null)
                SoDbManager.SharedInstance.BroadcastEvent("DbSmartGroupUpdated", db.Uuid, new Dictionary<string, object>
                {
                    {"groupId", e.GroupId},
                    {"items", e.Items}
                });
        }

        private static void SoDatabase_DbUpdatedExt(object sender, EventArgs e)
        {
            var db = sender as SoDb;
            if (db != null)
                SoDbManager.SharedInstance.BroadcastEvent("DbUpdatedExt", db.Uuid, null);
        }

        private static void SoDatabase_DbShuttingDown(object sender, SoDb.DbShutdownArgs e)
        {
            var db = sender as SoDb;
            if (db != null)
                SoDbManager.SharedInstance.BroadcastEvent("DbShuttingDown", db.Uuid, (int) e.State);
        }

        private static void SoDatabase_DbRestored(object sender, SoDb.DbRestoredArgs e)
        {
            var db = sender as SoDb;
            if (db != null)
                SoDbManager.SharedInstance.BroadcastEvent("DbRestored", db.Uuid, (int) e.Ctime);
        }

        private static void SoDatabase_DbNotSafeClose(object sender, EventArgs e)
        {
            var db = sender as SoDb;
            if (db != null)
                SoDbManager.SharedInstance.BroadcastEvent("DbNotSafeClose", db.Uuid, null);
        }

        private static void SoDatabase_DbNeedExtractPdf(object sender, SoDb.DbNeedExtractPdfArgs e)
        {
            var db = sender as SoDb;
            if (db != null)
                SoDbManager.SharedInstance.BroadcastEvent("DbExtractPdf", db.Uuid, new Dictionary<string, string>{ {"id", e.Id}, {"url", e.Url}});
        }

        private static void SoDatabase_DbFtsUpdated(object sender, EventArgs e)
        {
            var db = sender as SoDb;
            if (db != null)
                SoDbManager.SharedInstance.BroadcastEvent("DbFtsUpdated", db.Uuid, null);
        }

        private static void SoDatabase_DbAnnotationUpdated(object sender, SoDb.DbAnnotationUpdatedArgs e)
        {
            var db = sender as SoDb;
            if (db != null)
                SoDbManager.SharedInstance.BroadcastEvent("DbAnnotationUpdated", db.Uuid, new Dictionary<string, string> { { "id", e.ItemId }});
        }

        public async Task<bool> InitDb(bool alreadyLockedForWrite, string newDbPath = null)
        {
            // A caller already holding the write lock passes true so this call does not wait on
            // itself; otherwise the lock is taken here and released on each return path.
            var locker = alreadyLockedForWrite ? null : LockDbForWrite(out var _);
            if (_inited)
            {
                Log.Warning("DB already inited.");
                locker?.Dispose();
                // Returns true without looking at newDbPath.
                return true;
            }

            if (newDbPath != null)
            {
                // A database not yet inited at another path is dropped and opened at the new one.
                if (newDbPath != UserDbPath) Db = null;
                UserDbPath = newDbPath;
            }

            // Reopens after CloseDb, a failed init or a new path, all of which set Db to null.
            if (Db == null)
            {
                Log.Debug("DB not found when init-ing.");
                Db = new SoDb(UserDbPath);
            }
            // Handlers are attached only when Init succeeds, so a failed init leaves no
            // subscriptions.
            var result = await Db.Init();
            if (result)
            {
                Db.DbNotSafeClose += SoDatabase_DbNotSafeClose;
                Db.DbRestored += SoDatabase_DbRestored;
                Db.DbShuttingDown += SoDatabase_DbShuttingDown;
                Db.DbUpdatedExt += SoDatabase_DbUpdatedExt;
                Db.DbSmartGroupUpdated += SoDatabase_DbSmartGroupUpdated;
                Db.DbFtsUpdated += SoDatabase_DbFtsUpdated;
                Db.DbNeedExtractPdf += SoDatabase_DbNeedExtractPdf;
                Db.DbAnnotationUpdated += SoDatabase_DbAnnotationUpdated;
                _inited = true;
            }
            else
            {
                Log.Warning("DB init failed.");
                // Dropping the instance makes the next InitDb construct a new SoDb at UserDbPath.
                Db = null;
            }
            locker?.Dispose();
            return result;
        }

        public async Task CloseDb(string userPreference)
        {
            // Outstanding handles are released before the write lock is taken; a reader or writer
            // still holding one would otherwise keep LockDbForWrite below waiting.
            lock (_readLocks)
            {
                if (_readLocks.Count > 0)
                {
                    var n = 0;
                    foreach (var l in _readLocks)
                    {
                        if (l.IsDisposed) continue;
                        // An owner disposing this handle later has no effect, because
                        // CountedIDisposable releases only once.
                        l.Dispose();
                        n++;
                    }
                    // Clears every entry, disposed or not, since all of them are released by now.
                    _readLocks.RemoveRange(0, _readLocks.Count);
                    if (n>0)
                        Log.Warning($"Purging read locks {n}");
                }
            }
            lock (_writeLocks)
            {
                if (_writeLocks.Count > 0)
                {
                    var n = 0;
                    foreach (var l in _writeLocks)
                    {
                        if (l.IsDisposed) continue;
                        l.Dispose();
                        n++;
                    }
                    _writeLocks.RemoveRange(0, _writeLocks.Count);
                    if (n>0)
                        Log.Warning($"Purging write locks {n}");
                }
            }
            using (LockDbForWrite(out var theDb))
            {
                // Already closed: there is nothing to unsubscribe, and the using block still
                // releases the lock.
                if (theDb == null) return;
                await theDb.CloseDatabase(userPreference);
                theDb.DbNotSafeClose -= SoDatabase_DbNotSafeClose;
                theDb.DbRestored -= SoDatabase_DbRestored;
                theDb.DbShuttingDown -= SoDatabase_DbShuttingDown;
                theDb.DbUpdatedExt -= SoDatabase_DbUpdatedExt;
                theDb.DbSmartGroupUpdated -= SoDatabase_DbSmartGroupUpdated;
                theDb.DbFtsUpdated -= SoDatabase_DbFtsUpdated;
                Db.DbNeedExtractPdf -= SoDatabase_DbNeedExtractPdf;
                Db.DbAnnotationUpdated -= SoDatabase_DbAnnotationUpdated;
                // Leaves the wrapper reusable: InitDb sees Db null and _inited false and reopens
                // at UserDbPath.
                Db = null;
                _inited = false;
            }
        }
        #endregion
    }

}
