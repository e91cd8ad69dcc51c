/*
 * Runs endpoint synchronisations one at a time. An endpoint joins the manager's queue when its
 * IsSyncReady becomes true and leaves when it becomes false. SyncNext takes a queued endpoint,
 * marks it active under a lock and starts it on a thread-pool task. When that task finishes, the
 * endpoint calls EndpointSyncDone, which frees the active slot and starts the next endpoint. While
 * sync is disabled only UserLibEp may be picked, and the others wait in the queue.
 */
namespace SoDbLib
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    internal abstract class SyncEndpoint
    {
        private volatile bool _isSyncReady;

        protected abstract HashSet<string> Sync();

        protected SyncEndpoint(SyncManager manager)
        {
            Manager = manager;
        }

        protected SyncManager Manager { get; }

        /// <summary>
        /// True while a sync runs: the event is reset on start and set when done. WaitOne(0) tests
        /// it without blocking.
        /// </summary>
        public bool IsSyncing { get { return !SyncDoneEvent.WaitOne(0); } }

        public readonly ManualResetEvent SyncDoneEvent = new ManualResetEvent(true);

        public void InteruptSync()
        {
        }

        /// <summary>
        /// Runs CreateDbVersionIfNeeded and then Sync on the thread pool. When Sync reports synced
        /// entries, the usage cache is cleared and an update is raised; a null or empty result
        /// skips both.
        /// </summary>
        public void StartSync()
        {
            SyncDoneEvent.Reset();
            Task.Run(() => {
                try {
                    Manager.Doc.CreateDbVersionIfNeeded();

                    var synced = Sync();
                    if (synced != null && synced.Count > 0) {
                        Manager.Doc.ClearUsageCache();
                        Manager.Doc.OnDbUpdatedExt();
                    }
                } catch (Exception e) {
                    Serilog.Log.Error(e, "Endpoint sync failed: {0}", this);
                }

                // The event is set before the manager is told, so a waiter is released before the
                // next endpoint starts; a failed sync still reaches both steps.
                SyncDoneEvent.Set();
                Manager.EndpointSyncDone(this);
            });
        }

        /// <summary>
        /// Setting true queues the endpoint and may start it at once. Setting false removes it and,
        /// if it is the active one, frees the active slot.
        /// </summary>
        protected bool IsSyncReady {
            get { return _isSyncReady; }
            set {
                _isSyncReady = value;
                if (value) {
                    Manager.AddEndpoint(this);
                } else {
                    Manager.RemoveEndpoint(this);
                }
            }
        }
    }

    internal class SyncManager
    {
        /// <summary>
        /// _readyEndpoint is the queue in arrival order and _activeEndpoint is the single running
        /// endpoint. Both are changed only inside _locker.
        /// </summary>
        private readonly List<SyncEndpoint> _readyEndpoint = new List<SyncEndpoint>();
        private readonly object _locker = new object();
        private SyncEndpoint _activeEndpoint;
        private volatile bool _syncEnabled;

        public SoDb Doc { get; }

        public UserLibEndpoint UserLibEp { get; }

        public SyncManager(SoDb doc)
        {
            Doc = doc;
            UserLibEp = new UserLibEndpoint(this);
        }

        public void EnableSync()
        {
            _syncEnabled = true;
            SyncNext();
        }

        /// <summary>
        /// An active UserLibEp keeps running and keeps its slot, which matches SyncNext letting it
        /// run while sync is disabled. Any other active endpoint is released.
        /// </summary>
        public void DisableSync()
        {
            _syncEnabled = false;
            lock (_locker) {
                if (_activeEndpoint != null && _activeEndpoint != UserLibEp) {
                    _activeEndpoint.InteruptSync();
                    _activeEndpoint = null;
                }
            }
        }

        public void AddEndpoint(SyncEndpoint endpoint)
        {
            lock (_locker) {
                // Adding an endpoint that is already queued changes nothing except another
                // SyncNext attempt.
                if (!_readyEndpoint.Contains(endpoint)) {
                    Serilog.Log.Information("Endpoint added: {0}", endpoint);
                    _readyEndpoint.Add(endpoint);
                }
            }
            SyncNext();
        }

        public void RemoveEndpoint(SyncEndpoint endpoint)
        {
            lock (_locker) {
                _readyEndpoint.Remove(endpoint);
                if (_activeEndpoint == endpoint) {
                    Serilog.Log.Information("Endpoint Interupted: {0}", endpoint);
                    _activeEndpoint.InteruptSync();
                    _activeEndpoint = null;
                }
            }
            SyncNext();
        }

        public void EndpointSyncDone(SyncEndpoint endpoint)
        {
            lock (_locker) {
                // The endpoint left the queue when it started, so a request made while it ran
                // stays queued for another pass.
                if (_activeEndpoint == endpoint) {
                    _activeEndpoint = null;
                }
            }
            SyncNext();
        }

        /// <summary>
        /// The choice is made inside the lock, but StartSync is called after the lock is left.
        /// Example: with the queue [A, UserLibEp] and sync disabled, UserLibEp starts and A stays
        /// queued.
        /// </summary>
        private void SyncNext()
        {
            SyncEndpoint ep;
            lock (_locker) {
                if (_activeEndpoint != null) { return; }
                if (_readyEndpoint.Count == 0) { return; }
                ep = _syncEnabled ? _readyEndpoint[0] : _readyEndpoint.Find(e => e == UserLibEp);
                if (ep == null) { return; }
                _readyEndpoint.Remove(ep);
                _activeEndpoint = ep;
            }
            ep.StartSync();
        }
    }
}
