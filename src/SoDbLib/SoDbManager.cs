/*
 * A process-wide registry, reached through SharedInstance, of open libraries and of which caller
 * objects use them. _dbHistory maps a library Uuid to its SoDbLockWrap, and _userSession maps each
 * user object to the set of library ids it opened. OpenLibrary registers the user, finds or
 * creates the wrapper by Uuid, records the id for that user and inits the database. CloseLibrary
 * and UnRegisterUser close a library only when no other user still lists it. BroadcastEvent,
 * called by the wrappers' event handlers, raises BroadcastEvts once per user holding the library,
 * with that user as sender.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace SoDbLib
{
    public class SoDbManager
    {
        public class ManagerEvtArgs : EventArgs
        {
            public string EventName { get; }
            public string LibraryId { get; }
            public object Payload { get; }

            public ManagerEvtArgs(string evtName, string libraryId, object payload)
            {
                EventName = evtName;
                LibraryId = libraryId;
                Payload = payload;
            }
        }

        public static SoDbManager SharedInstance { get; } = new SoDbManager();
        private readonly Dictionary<string, SoDbLockWrap> _dbHistory =
            new Dictionary<string, SoDbLockWrap>();

        /// <summary>
        /// Only the inner dictionaries' keys matter, and their values are placeholders. User
        /// objects are matched by their own Equals and GetHashCode.
        /// </summary>
        private readonly ConcurrentDictionary<object, ConcurrentDictionary<string, object>> _userSession =
            new ConcurrentDictionary<object, ConcurrentDictionary<string, object>>();

        private SoDbManager()
        {
            
        }

        public void UnRegisterUser(object user)
        {
            if (user == null) return;
            // Users never registered, or already removed, are ignored.
            if (!_userSession.TryRemove(user, out var keys)) return;
            List<SoDbLockWrap> toBeClosed;
            lock (_dbHistory)
            {
                toBeClosed = keys.Keys.Select(id =>
                {
                    _dbHistory.TryGetValue(id, out var w);
                    return w;
                }).Where(w => w != null).ToList();
            }
            if (toBeClosed.Count==0) return;
            Log.Warning("Unregistered user still has {0} in-use dbs", toBeClosed.Count);
            // The leaving user's entry was removed above, so this sees only ids held by other
            // users, and any library they still list stays open.
            var inUsedIds = _userSession.Values.SelectMany(s => s.Keys);
            var danglingSet = toBeClosed.Where(w => !inUsedIds.Contains(w.Uuid)).ToList();
            if (danglingSet.Count > 0)
            {
                Log.Information("Will close dangling dbs: {0}", danglingSet.Select(w => w.ShortUuid));
                foreach (var dw in danglingSet)
                {
                    // CloseDb is started with no user preference.
                    dw.CloseDb(null);
                }
            }
        }

        internal async Task<SoDbLockWrap> OpenLibrary(object user, string userDbPath)
        {
            Log.Information("Opening library");
            if (userDbPath == null)
            {
                Log.Error("UserDbPath is null");
                throw new ArgumentNullException();
            }
            if (!_userSession.TryGetValue(user, out var userKeys))
            {
                Log.Debug("Auto register user: {0}", user.GetHashCode());
                // AddOrUpdate keeps an existing set if another thread registered the same user in
                // between, so both threads end up sharing one dictionary.
                _userSession.AddOrUpdate(user, new ConcurrentDictionary<string, object>(), (u, oldVal) => oldVal);
                _userSession.TryGetValue(user, out userKeys);
            }
            // Lookup goes by the Uuid read from the database rather than by path, so different
            // spellings of or paths to one library share a single wrapper.
            string normalizedPath = Path.GetFullPath(userDbPath);
            var uuid = SoDb.ReadAndEnsureDbUuid(normalizedPath);
            SoDbLockWrap newDbWrap;
            lock (_dbHistory)
            {
                // Searched under the lock so concurrent opens of one library get a single wrapper.
                newDbWrap = _dbHistory.Values.FirstOrDefault(kvp => kvp.Uuid == uuid);
                if (newDbWrap == null)
                {
                    Log.Debug("No library in history");
                    try
                    {
                        newDbWrap = new SoDbLockWrap(normalizedPath);
                        _dbHistory.Add(newDbWrap.Uuid, newDbWrap);
                        SoDb.AddRecentLib(normalizedPath, newDbWrap.Uuid);
                        Log.Information("Library opened: {0}", newDbWrap.Uuid);
                    }
                    catch (Exception oe)
                    {
                        // A path that cannot be opened is dropped from the recent list, and the
                        // caller gets a generic OpenFail exception while the cause is only logged.
                        SoDb.RemoveRecentLib(normalizedPath);
                        Log.Error(oe, "Library open failed.");
                        throw new Exception("OpenFail");
                    }
                }
                // Recorded before InitDb runs, so the user stays listed for the library even if
                // init then fails.
                userKeys.TryAdd(newDbWrap.Uuid, true);
            }

            // Runs outside the history lock. For a library already inited it returns true at once;
            // after a failed init the wrapper stays registered with Db null, so the next open
            // retries.
            if (!await newDbWrap.InitDb(false, normalizedPath))
            {
                SoDb.RemoveRecentLib(normalizedPath);
                throw new Exception("InitFail");
            }
            return newDbWrap;
        }

        public SoDbLockWrap GetLibraryById(string libraryId)
        {
            lock (_dbHistory)
            {
                if (_dbHistory.TryGetValue(libraryId, out var lib))
                {
                    return lib;
                }
            }

            return null;
        }
        public string GetLibraryPathById(string libraryId)
        {
            var lib = GetLibraryById(libraryId);
            string target = null;
            if (lib != null) target = lib.UserDbPath;
            // Wrapper unknown or without a path: fall back to the stored path history, keyed by
            // library id.
            if (target == null)
            {
                // try get from history
                var libPath = SoDb.GetLibPathHistory();
                foreach (var pair in libPath)
                {
                    if (pair.Key != libraryId) continue;
                    target = pair.Value;
                    break;
                }
            }

            // A path is returned only while its directory exists; otherwise null.
            if (target != null && Directory.Exists(target))
            {
                return target;
            }

            return null;
        }

        public void CloseLibrary(object user, string libraryId, string userPreference)
        {
            Log.Information("CloseLibrary: {0}", libraryId);
            if (user == null || string.IsNullOrEmpty(libraryId)) throw new ArgumentNullException();
            SoDbLockWrap w;
            _userSession.TryGetValue(user, out var userKeys);
            lock (_dbHistory)
            {
                // Another user still lists the library, so only the caller's claim is dropped and
                // the database stays open.
                if (_userSession.Any(s => !Equals(s.Key, user) && s.Value.ContainsKey(libraryId)))
                {
                    Log.Information("Library is still in-use.");
                    userKeys?.TryRemove(libraryId, out _);
                    throw new Exception("StillInUse");
                }

                _dbHistory.TryGetValue(libraryId, out w);
            }

            if (w == null)
            {
                Log.Warning("Library not found when closing.");
                return;
            }

            // The wrapper stays in _dbHistory after closing, so a later OpenLibrary reuses it and
            // InitDb reopens it.
            w.CloseDb(userPreference);
            userKeys?.TryRemove(libraryId, out _);
        }

        public Task CloseAllLibraries()
        {
            Log.Information("Closing all libraries.");
            lock (_dbHistory)
            {
                // CloseDb is started on every wrapper before the history is cleared, and the
                // returned task completes when all of them finish. User sessions are left as they
                // are.
                var r = Task.WhenAll(_dbHistory.Values.Select(w => w.CloseDb(null)));
                _dbHistory.Clear();
                return r;
            }
        }

        public event EventHandler<ManagerEvtArgs> BroadcastEvts;

        internal void BroadcastEvent(string evtName, string libraryId, object payload)
        {
            var args = new ManagerEvtArgs(evtName, libraryId, payload);
            // No subscribers: nothing is sent.
            if (BroadcastEvts == null) return;
            // ToList snapshots the matching sessions, so users added or removed during delivery do
            // not affect this round.
            _userSession.Where(kvp => kvp.Value.ContainsKey(libraryId)).ToList().ForEach(kvp => // [user: keys:[]]
            {
                BroadcastEvts?.Invoke(kvp.Key, args);
            });
        }
    }
}
