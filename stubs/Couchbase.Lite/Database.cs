// Stand-in for Couchbase.Lite (embedded document database): documents are kept in memory and
// written as one JSON file under <Directory>/<name>.cblite2/ on each save. Only the members that
// SoDbService calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Couchbase.Lite.Logging;
using Couchbase.Lite.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Couchbase.Lite
{
    public sealed class DatabaseConfiguration
    {
        public string Directory { get; set; }
    }

    public sealed class Database : IDisposable
    {
        public static Log Log { get; } = new Log();

        private readonly string _file;
        private Dictionary<string, Dictionary<string, object>> _docs = new Dictionary<string, Dictionary<string, object>>();
        private readonly List<LiveQuery> _liveQueries = new List<LiveQuery>();
        private readonly object _notifyLock = new object();

        internal readonly object Lock = new object();

        public string Name { get; }

        public Database(string name, DatabaseConfiguration config)
        {
            Name = name;
            // A null config or a null Directory throws here, unlike Couchbase.Lite, where the
            // configuration is optional and a default folder is used.
            var dir = Path.Combine(config.Directory, name + ".cblite2");
            System.IO.Directory.CreateDirectory(dir);
            _file = Path.Combine(dir, "db.json");
            if (File.Exists(_file))
            {
                var root = JObject.Parse(File.ReadAllText(_file));
                foreach (var p in root.Properties())
                {
                    _docs[p.Name] = (Dictionary<string, object>)Values.Normalize(p.Value);
                }
            }
            else
            {
                Persist();
            }
        }

        public Document GetDocument(string id)
        {
            lock (Lock)
            {
                CheckOpen();
                return id != null && _docs.TryGetValue(id, out var body) ? new Document(id, Values.Copy(body)) : null;
            }
        }

        public void Save(MutableDocument document)
        {
            lock (Lock)
            {
                CheckOpen();
                _docs[document.Id] = Values.Copy(document.Body);
                Persist();
            }
            Task.Run(() => NotifyLiveQueries());
        }

        internal List<KeyValuePair<string, Dictionary<string, object>>> Snapshot()
        {
            lock (Lock)
            {
                CheckOpen();
                return _docs.ToList();
            }
        }

        internal void AddLiveQuery(LiveQuery q)
        {
            lock (_liveQueries) _liveQueries.Add(q);
        }

        internal void RemoveLiveQuery(LiveQuery q)
        {
            lock (_liveQueries) _liveQueries.Remove(q);
        }

        private void NotifyLiveQueries()
        {
            lock (_notifyLock)
            {
                List<LiveQuery> queries;
                lock (_liveQueries) queries = _liveQueries.ToList();
                foreach (var q in queries)
                {
                    try
                    {
                        q.Refresh();
                    }
                    catch (Exception e)
                    {
                        Log.Custom?.Log(LogLevel.Error, LogDomain.Query, "Live query failed: " + e);
                    }
                }
            }
        }

        private void Persist()
        {
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(_docs));
            if (File.Exists(_file))
                File.Replace(tmp, _file, null);
            else
                File.Move(tmp, _file);
        }

        private void CheckOpen()
        {
            if (_docs == null) throw new InvalidOperationException("Database is closed");
        }

        public void Close()
        {
            lock (Lock) _docs = null;
            lock (_liveQueries) _liveQueries.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public sealed class ListenerToken
    {
        internal ListenerToken(EventHandler<QueryChangedEventArgs> handler)
        {
            Handler = handler;
        }

        internal EventHandler<QueryChangedEventArgs> Handler { get; }
    }
}

namespace Couchbase.Lite.Support
{
    public static class NetDesktop
    {
        /// <summary>
        /// The stand-in has no native library to load.
        /// </summary>
        public static void Activate()
        {
        }
    }
}

namespace Couchbase.Lite.Logging
{
    public enum LogLevel
    {
        Debug,
        Verbose,
        Info,
        Warning,
        Error,
        None
    }

    public enum LogDomain
    {
        All,
        Couchbase,
        Database,
        Query
    }

    public interface ILogger
    {
        LogLevel Level { get; }

        void Log(LogLevel level, LogDomain domain, string message);
    }

    public sealed class Log
    {
        public ILogger Custom { get; set; }
    }
}
