/*
 * Opens a library folder and keeps its database, full-text index and smart groups in step while
 * serving the UI's document calls. The constructor only reads or creates the uuid. Init marks the
 * folder open, opens the database, acquires the index and starts sync; CloseDatabase undoes these
 * roughly in reverse and removes the mark. AddDoc, UpdateDoc and DeleteDocs also clear the usage
 * cache, re-index notes and assets, and refresh smart-group live queries. Smart-group results
 * raised before anyone subscribes are queued and replayed to the first subscriber. Backups are
 * copies of the database folder under versions, named by their creation time, which RestoreVersion
 * swaps back in and re-indexes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using Newtonsoft.Json;
using Serilog;
using SoDbLib.Extractor;
using SoDbLib.Fts;

namespace SoDbLib
{
    /// <summary>
    /// One open library: the document database in its folder, its full-text index, its smart
    /// groups and its sync. The public instance methods are what the UI calls over RPC.
    /// </summary>
    public class SoDb
    {
        #region Events

        /// <summary>
        /// Items holds the item ids that a group's rule currently matches.
        /// </summary>
        public class DbSmartGroupArgs : EventArgs
        {
            public string GroupId { get; }
            public string[] Items { get; }

            public DbSmartGroupArgs(string groupId, string[] items)
            {
                GroupId = groupId;
                Items = items;
            }
        }

        public enum ShutdownState
        {
            Closing,
            Closed
        }

        public class DbShutdownArgs : EventArgs
        {
            public ShutdownState State { get; }

            public DbShutdownArgs(ShutdownState state)
            {
                State = state;
            }
        }

        public class DbRestoredArgs : EventArgs
        {
            public long Ctime { get; }

            public DbRestoredArgs(long ctime)
            {
                Ctime = ctime;
            }
        }

        public class DbNeedExtractPdfArgs : EventArgs
        {
            public string Id { get; }
            public string Url { get; }

            public DbNeedExtractPdfArgs(string id, string url)
            {
                Id = id;
                Url = url;
            }
        }

        public class DbAnnotationUpdatedArgs : EventArgs
        {
            public string ItemId { get; }

            public DbAnnotationUpdatedArgs(string itemId)
            {
                ItemId = itemId;
            }
        }

        /// <summary>
        /// Raised shortly after Init when the open flag was left by the previous session.
        /// </summary>
        public event EventHandler<EventArgs> DbNotSafeClose;
        public event EventHandler<DbRestoredArgs> DbRestored;
        public event EventHandler<DbShutdownArgs> DbShuttingDown;
        public event EventHandler<EventArgs> DbUpdatedExt;
        /// <summary>
        /// A custom accessor, so that results announced before the first subscription are not lost.
        /// </summary>
        public event EventHandler<DbSmartGroupArgs> DbSmartGroupUpdated
        {
            add
            {
                // This is the same lock that OnDbSmartGroupUpdated takes, so no announcement can
                // slip between its null check and this replay.
                lock (_unannounced)
                {
                    _dbSmartGroupUpdated += value;
                    // Init announces the smart groups before the lock wrapper subscribes.
                    _unannounced.ForEach(args => value(this, args));
                    // Only the first subscriber receives the backlog.
                    _unannounced.Clear();
                }
            }
            remove
            {
                lock (_unannounced) _dbSmartGroupUpdated -= value;
            }
        }
        public event EventHandler<EventArgs> DbFtsUpdated;
        public event EventHandler<DbNeedExtractPdfArgs> DbNeedExtractPdf;
        public event EventHandler<DbAnnotationUpdatedArgs> DbAnnotationUpdated;

        #endregion

        /// <summary>
        /// The database lives in the folder DbName + ".cblite2" inside the library folder.
        /// </summary>
        private const string DbName = "db";
        private const string UuidFileName = "uuid";
        private const string OpenFlagFileName = ".open";
        private const string RecentLibsFileName = "recentlibs.json";
        /// <summary>
        /// 24 × 3600 = 86400 seconds, one day between backups.
        /// </summary>
        private const long VersionInterval = 24 * 3600;
        /// <summary>
        /// Static, because the recent-libraries file is shared by all libraries in the process.
        /// </summary>
        private static readonly object RecentLibsLock = new object();

        private readonly string _path;
        private AdvanceQuery _advQuery;
        private SyncManager _sync;
        /// <summary>
        /// Null means stale. GetUsage rebuilds it on the next call, and item changes, deletes and
        /// restores set it back to null.
        /// </summary>
        private Dictionary<string, object> _usageCache;
        private EventHandler<DbSmartGroupArgs> _dbSmartGroupUpdated;
        /// <summary>
        /// Smart-group announcements made while no handler is subscribed.
        /// </summary>
        private readonly List<DbSmartGroupArgs> _unannounced = new List<DbSmartGroupArgs>();

        internal string Uuid { get; }
        /// <summary>
        /// Used to tag log lines.
        /// </summary>
        internal string ShortUuid => Uuid.Substring(0, 8);
        internal Database Db { get; private set; }
        internal SoDbFtsEngine Fts { get; private set; }
        internal string LibPath => _path;

        /// <summary>
        /// Reads the library's identity only; Init opens the database.
        /// </summary>
        internal SoDb(string path)
        {
            _path = path;
            // Throws "OpenFail" when the folder holds no database, so no instance is made for a
            // folder without a library.
            Uuid = ReadAndEnsureDbUuid(path);
        }

        internal Task<bool> Init()
        {
            try
            {
                // The flag is deleted only at the end of CloseDatabase, so finding it here means
                // the last session never got that far.
                var openFlag = Path.Combine(_path, OpenFlagFileName);
                var notSafeClose = File.Exists(openFlag);
                File.WriteAllText(openFlag, "");
                // The order matters: the database comes first, then the index, then sync, which is
                // given this instance.
                OpenDatabase();
                Fts = SoDbFtsEngine.Acquire(Path.Combine(_path, "fts"));
                Fts.DbFtsUpdated += Fts_DbFtsUpdated;
                _sync = new SyncManager(this);
                _sync.EnableSync();
                if (notSafeClose)
                {
                    Log.Warning("Library was not closed safely: {0}", ShortUuid);
                    // The lock wrapper subscribes to the events once Init has returned.
                    SoUtil.SetTimeout(() => DbNotSafeClose?.Invoke(this, EventArgs.Empty), 500);
                }
                // Failure is reported as false rather than thrown.
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                Log.Error(e, "Init library failed: {0}", _path);
                return Task.FromResult(false);
            }
        }

        private void OpenDatabase()
        {
            Db = new Database(DbName, new DatabaseConfiguration { Directory = _path });
            // Makes sure the root group exists under its fixed id, with an empty name. This runs
            // on every open, including the reopen in RestoreVersion.
            if (Db.GetDocument(DbDocIdConst.RootGroup) == null)
            {
                Db.ApAdd("G", new Dictionary<string, object> { { DbDocKeyConst.Name, "" } }, true, DbDocIdConst.RootGroup);
            }
            // Built after the database because it queries Db.
            _advQuery = new AdvanceQuery(this);
            _advQuery.Init();
        }

        private void Fts_DbFtsUpdated(object sender, EventArgs e)
        {
            // Re-raised with the library as the sender.
            DbFtsUpdated?.Invoke(this, e);
        }

        internal Task CloseDatabase(string userPreference)
        {
            // Announces closing before sync stops, and announces Closed only after everything is
            // shut.
            DbShuttingDown?.Invoke(this, new DbShutdownArgs(ShutdownState.Closing));
            _sync.DisableSync();
            _sync.UserLibEp.Stop();
            // Waits for the running sync to finish, so nothing writes to the database after it
            // closes.
            _sync.UserLibEp.SyncDoneEvent.WaitOne();
            // A null preference leaves the stored one as it is; any other value is written before
            // the database closes.
            if (userPreference != null)
            {
                var pref = Db.GetDocument(DbDocIdConst.UserPreference)?.ToMutable() ?? new MutableDocument(DbDocIdConst.UserPreference);
                pref.SetString(DbDocKeyConst.UserPrefData, userPreference);
                Db.Save(pref);
            }
            _advQuery.Dispose();
            // Unsubscribes before releasing, so the released engine no longer calls back into this
            // library.
            Fts.DbFtsUpdated -= Fts_DbFtsUpdated;
            Fts.Release();
            Db.Close();
            // Deleted last, so any exception before this point leaves the flag for the next Init
            // to report.
            File.Delete(Path.Combine(_path, OpenFlagFileName));
            Log.Information("Library closed: {0}", ShortUuid);
            DbShuttingDown?.Invoke(this, new DbShutdownArgs(ShutdownState.Closed));
            return Task.CompletedTask;
        }

        #region Library files

        /// <summary>
        /// False when a library is already there.
        /// </summary>
        internal static bool CreateDatabaseAt(string path)
        {
            // False when a library is already there.
            if (Directory.Exists(Path.Combine(path, DbName + ".cblite2")))
            {
                return false;
            }
            SoUtil.EnsureDirectory(path);
            // Created and closed at once, only to lay down the database files.
            new Database(DbName, new DatabaseConfiguration { Directory = path }).Close();
            ReadAndEnsureDbUuid(path);
            return true;
        }

        /// <summary>
        /// A library without a uuid gets a new one.
        /// </summary>
        internal static string ReadAndEnsureDbUuid(string path)
        {
            if (!Directory.Exists(Path.Combine(path, DbName + ".cblite2")))
            {
                throw new Exception("OpenFail");
            }
            var uuidFile = Path.Combine(path, UuidFileName);
            // A missing or blank uuid file gives an empty string, which leads to a new Guid being
            // written.
            var uuid = File.Exists(uuidFile) ? File.ReadAllText(uuidFile).Trim() : "";
            if (uuid.Length == 0)
            {
                uuid = Guid.NewGuid().ToString();
                File.WriteAllText(uuidFile, uuid);
            }
            return uuid;
        }

        private static string RecentLibsFile => Path.Combine(SoSupport.AppDataDir, RecentLibsFileName);

        /// <summary>
        /// Most recent first, as {path, uuid}.
        /// </summary>
        private static List<Dictionary<string, string>> ReadRecentLibs()
        {
            // A missing, unreadable or malformed file gives an empty list, and so does a file
            // holding JSON null.
            try
            {
                return JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(File.ReadAllText(RecentLibsFile))
                       ?? new List<Dictionary<string, string>>();
            }
            catch (Exception)
            {
                return new List<Dictionary<string, string>>();
            }
        }

        private static void WriteRecentLibs(List<Dictionary<string, string>> libs)
        {
            File.WriteAllText(RecentLibsFile, JsonConvert.SerializeObject(libs));
        }

        internal static void AddRecentLib(string path, string uuid)
        {
            lock (RecentLibsLock)
            {
                var libs = ReadRecentLibs();
                // Matching on path or uuid drops any earlier entry for the same library. For
                // example, a library moved to a new path keeps a single entry, now at the front
                // with the new path.
                libs.RemoveAll(l => l["path"] == path || l["uuid"] == uuid);
                libs.Insert(0, new Dictionary<string, string> { { "path", path }, { "uuid", uuid } });
                WriteRecentLibs(libs);
            }
        }

        internal static void RemoveRecentLib(string path)
        {
            lock (RecentLibsLock)
            {
                var libs = ReadRecentLibs();
                // Matches on path only.
                libs.RemoveAll(l => l["path"] == path);
                WriteRecentLibs(libs);
            }
        }

        internal static List<string> GetRecentLibs()
        {
            lock (RecentLibsLock)
            {
                return ReadRecentLibs().Select(l => l["path"]).ToList();
            }
        }

        internal static void ClearRecentLibs()
        {
            lock (RecentLibsLock)
            {
                WriteRecentLibs(new List<Dictionary<string, string>>());
            }
        }

        /// <summary>
        /// Pairs of uuid and path.
        /// </summary>
        internal static List<KeyValuePair<string, string>> GetLibPathHistory()
        {
            lock (RecentLibsLock)
            {
                // Keyed by uuid, in the file's order, most recent first.
                return ReadRecentLibs().Select(l => new KeyValuePair<string, string>(l["uuid"], l["path"])).ToList();
            }
        }

        #endregion

        #region Raised by queries and sync

        internal void OnDbSmartGroupUpdated(DbSmartGroupArgs args)
        {
            // The handler is read under the lock but called outside it, so subscriber code never
            // runs while the lock is held.
            EventHandler<DbSmartGroupArgs> handler;
            lock (_unannounced)
            {
                handler = _dbSmartGroupUpdated;
                if (handler == null)
                {
                    // Queued for the accessor to replay to the first subscriber.
                    _unannounced.Add(args);
                    return;
                }
            }
            handler(this, args);
        }

        internal void OnDbUpdatedExt()
        {
            DbUpdatedExt?.Invoke(this, EventArgs.Empty);
        }

        internal void ClearUsageCache()
        {
            _usageCache = null;
        }

        /// <summary>
        /// Copies the database into versions/&lt;ctime&gt; when the newest backup is a day old or
        /// there is none, and records it in the versions document.
        /// </summary>
        internal void CreateDbVersionIfNeeded()
        {
            try
            {
                // The current time in whole seconds since 1970 UTC.
                var now = DateTime.UtcNow.UtcTimestamp();
                var doc = Db.GetDocument(DbDocIdConst.Versions);
                // For example, a last version at 1000 and now at 50000 differ by 49000, which is
                // under 86400, so no backup is made.
                if (doc != null && now - doc.GetLong(DbDocKeyConst.VersionTime) < VersionInterval)
                {
                    return;
                }
                // The folder name is the timestamp, which RestoreVersion rebuilds from the ctime
                // it is given.
                SoUtil.CopyDirectory(Path.Combine(_path, DbName + ".cblite2"),
                    Path.Combine(_path, "versions", now.ToString(), DbName + ".cblite2"));
                var versions = doc?.ToMutable() ?? new MutableDocument(DbDocIdConst.Versions);
                // The new time is appended to the history, and both the id and the time fields are
                // set to it.
                var history = doc?.GetArray(DbDocKeyConst.VersionHistory)?.ToList() ?? new List<object>();
                history.Add(now);
                versions.SetLong(DbDocKeyConst.VersionId, now);
                versions.SetArray(DbDocKeyConst.VersionHistory, new MutableArrayObject(history));
                versions.SetLong(DbDocKeyConst.VersionTime, now);
                Db.Save(versions);
                Log.Information("Library version created: {0}", now);
            }
            catch (Exception e)
            {
                // Failures are only logged, never thrown.
                Log.Error(e, "Create library version failed");
            }
        }

        #endregion

        #region Assets and index

        internal string GetAssetFullPath(string path)
        {
            // A stored path under assets, with either slash, is resolved inside the library.
            // Anything else, such as a linked file's absolute path, is used unchanged.
            return Extensions.IsPathStartsWithFolder(path, "assets") ? Path.Combine(_path, path) : path;
        }

        /// <summary>
        /// Extracts the file's text and indexes it. A pdf without text is handed to the UI to
        /// extract; an item without a language takes the one of the text.
        /// </summary>
        internal async Task IndexAsset(string assetId, string itemId, FileInfo file)
        {
            // A null result ends the call without indexing.
            var text = await ContentExtractor.Extract(file);
            if (text == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                // Only a pdf with blank text goes to the UI, with the file's URI. Other blank
                // files are simply skipped.
                if (ContentExtractor.IsFileSupported(file, out var type) && type.Extension == "pdf")
                {
                    DbNeedExtractPdf?.Invoke(this, new DbNeedExtractPdfArgs(assetId, new Uri(file.FullName).AbsoluteUri));
                }
                return;
            }
            Fts.AddIndex(new SoDbFtsIndexTask(assetId, itemId, "AST", text));
            var item = Db.GetDocument(itemId);
            // The language is set only when the item has none, so a language already set is never
            // overwritten.
            if (item != null && string.IsNullOrEmpty(item.GetString(DbDocKeyConst.Lang)))
            {
                var lang = ContentExtractor.DetermineLanguage(text);
                if (lang != null)
                {
                    Db.ApUpdate(item.ToApMutable().SetString(DbDocKeyConst.Lang, lang));
                }
            }
        }

        #endregion

        #region RPC

        private IEnumerable<Result> QueryType(string type, string itemId = null)
        {
            // Always filters by the type field. Notes and assets can be narrowed further to one
            // item.
            var where = DbDocKeyConst.ExpType.EqualTo(Expression.String(type));
            if (itemId != null)
            {
                where = where.And(Expression.Property(DbDocKeyConst.Item).EqualTo(Expression.String(itemId)));
            }
            using (var q = QueryBuilder.Select(SelectResult.All()).From(DataSource.Database(Db)).Where(where))
            {
                // ToList runs the query inside the using block, before the query is disposed.
                return q.Execute().ToList();
            }
        }

        public List<Dictionary<string, object>> GetDocs(string type, string itemId = null)
        {
            switch (type)
            {
                case "I":
                    // Only items need the database to build their result. Items, groups and tags
                    // ignore itemId.
                    return QueryType(type).Select(r => DbItem.FromDbObject(r, Db)).ToList();
                case "G":
                    return QueryType(type).Select(DbGroup.FromDbObject).ToList();
                case "T":
                    return QueryType(type).Select(DbTag.FromDbObject).ToList();
                case "N":
                    return QueryType(type, itemId).Select(DbNote.FromDbObject).ToList();
                case "AST":
                    return QueryType(type, itemId).Select(DbAsset.FromDbObject).ToList();
            }
            // Any type other than the five above is rejected with 406.
            throw new WsRpcException("Unknown type: " + type, 406);
        }

        public string AddDoc(string type, Dictionary<string, object> props)
        {
            if (type == "I")
            {
                // Items are cleansed before they are stored.
                DbItem.Cleanse(props);
            }
            var id = Db.ApAdd(type, props);
            switch (type)
            {
                case "I":
                    // Item counts per tag and group have changed, so the usage cache is dropped.
                    ClearUsageCache();
                    break;
                case "N":
                    IndexNote(id, props.TryGetString(DbDocKeyConst.Item), props.TryGetString(DbDocKeyConst.Markdown));
                    break;
                case "G":
                    // A group added without a rule removes any live query for that id; a group
                    // with a rule gets one and announces its matches.
                    UpdateSmartGroup(id, props.TryGetString(DbDocKeyConst.Rule));
                    break;
            }
            return id;
        }

        public bool UpdateDoc(string id, Dictionary<string, object> props)
        {
            var doc = Db.GetDocument(id);
            if (doc == null)
            {
                throw new WsRpcException("Document not found: " + id, 404);
            }
            // The type comes from the stored document, not from props.
            var type = doc.GetString(DbDocKeyConst.Type);
            if (type == "I")
            {
                DbItem.FormatBeforeCommit(props);
            }
            var mutable = doc.ToApMutable();
            foreach (var kvp in props)
            {
                mutable.SetValue(kvp.Key, kvp.Value);
            }
            // Cleanse runs on the merged document. The call returns its result for items and false
            // for any other type.
            var dirty = type == "I" && DbItem.Cleanse(mutable);
            Db.ApUpdate(mutable);
            switch (type)
            {
                case "I":
                    ClearUsageCache();
                    break;
                case "N":
                    // Reads from the merged document, so a partial update still re-indexes the
                    // note's full markdown.
                    IndexNote(id, mutable.GetString(DbDocKeyConst.Item), mutable.GetString(DbDocKeyConst.Markdown));
                    break;
                case "G":
                    // Only when the rule key is sent, so renaming a group leaves its live query
                    // alone. A rule sent empty removes the query.
                    if (props.ContainsKey(DbDocKeyConst.Rule))
                    {
                        UpdateSmartGroup(id, mutable.GetString(DbDocKeyConst.Rule));
                    }
                    break;
            }
            return dirty;
        }

        private void IndexNote(string noteId, string itemId, string markdown)
        {
            // A null markdown is indexed as empty text.
            Fts.AddIndex(new SoDbFtsIndexTask(noteId, itemId, "N", markdown ?? ""));
        }

        private void UpdateSmartGroup(string groupId, string rule)
        {
            if (string.IsNullOrEmpty(rule))
            {
                _advQuery.RemoveLiveQuery(groupId);
                return;
            }
            // The live query's current matches are announced, or queued if no one has subscribed
            // yet.
            OnDbSmartGroupUpdated(new DbSmartGroupArgs(groupId, _advQuery.UpdateLiveQuery(groupId, rule)));
        }

        /// <summary>
        /// An item takes its notes and assets along; stored files go to the recycle bin.
        /// </summary>
        public void DeleteDocs(List<object> ids)
        {
            // A copy, so the children added below don't change the caller's list.
            var deleted = new List<object>(ids);
            var unindexed = new List<string>();
            var files = new List<string>();
            var folders = new List<string>();
            // Ids that aren't strings, or have no document, get no side effects but stay in the
            // delete list. Tags need no clean-up.
            foreach (var id in ids.OfType<string>())
            {
                var doc = Db.GetDocument(id);
                switch (doc?.GetString(DbDocKeyConst.Type))
                {
                    case "G":
                        _advQuery.RemoveLiveQuery(id);
                        break;
                    case "N":
                        unindexed.Add(id);
                        break;
                    case "AST":
                        unindexed.Add(id);
                        var path = doc.GetString(DbDocKeyConst.Path) ?? "";
                        var stored = Path.Combine(_path, path);
                        // Only files stored inside the library are recycled; linked files stay
                        // where they are.
                        if (Extensions.IsPathStartsWithFolder(path, "assets") && File.Exists(stored))
                        {
                            files.Add(stored);
                        }
                        break;
                    case "I":
                        var children = QueryType("N", id).Concat(QueryType("AST", id))
                            .Select(r => r.GetDictionary(DbName).GetString(DbDocKeyConst.Id)).ToList();
                        deleted.AddRange(children);
                        unindexed.AddRange(children);
                        // The item's stored files go as one folder, assets/<id>, not file by file.
                        var folder = Path.Combine(_path, "assets", id);
                        if (Directory.Exists(folder))
                        {
                            folders.Add(folder);
                        }
                        break;
                }
            }
            // The documents are deleted first, then their index entries, then the files and
            // folders.
            Db.ApDelete(deleted);
            if (unindexed.Count > 0)
            {
                Fts.DeleteIndex(unindexed);
            }
            if (files.Count > 0)
            {
                SoSupport.RecycleFile(files);
            }
            if (folders.Count > 0)
            {
                SoSupport.RecycleFolder(folders);
            }
            ClearUsageCache();
        }

        /// <summary>
        /// Mode "link" keeps the file where it is; "copy" and "move" store it under
        /// assets/&lt;itemId&gt;/, under a numbered name when the name is taken.
        /// </summary>
        public async Task<string> AddAsset(string itemId, string path, string mode)
        {
            var source = new FileInfo(path);
            var stored = source.FullName;
            // Any mode other than "link" stores the file, and any mode other than "copy" moves it.
            if (mode != "link")
            {
                var folder = Path.Combine(_path, "assets", itemId);
                SoUtil.EnsureDirectory(folder);
                // A free name is picked in the item's folder, so an existing file there is never
                // overwritten.
                var dest = SoUtil.GetNextAvailableFilename(Path.Combine(folder, source.Name));
                SoSupport.MoveFile(source.FullName, dest, mode == "copy");
                // The stored path is relative with forward slashes, which GetAssetFullPath
                // resolves under the library.
                stored = "assets/" + itemId + "/" + Path.GetFileName(dest);
            }
            var file = new FileInfo(GetAssetFullPath(stored));
            var id = Db.ApAdd("AST", new Dictionary<string, object>
            {
                { DbDocKeyConst.Item, itemId },
                { DbDocKeyConst.Path, stored },
                { DbDocKeyConst.PathName, file.Name },
                { DbDocKeyConst.FileMTime, file.LastWriteTimeUtc.UtcTimestamp() }
            });
            // Indexing finishes before the new id is returned.
            await IndexAsset(id, itemId, file);
            return id;
        }

        public void OpenAsset(string id)
        {
            // Fails with 404 both when the asset doesn't exist and when it has no path.
            var path = Db.GetDocument(id)?.GetString(DbDocKeyConst.Path);
            if (path == null)
            {
                throw new WsRpcException("Asset not found: " + id, 404);
            }
            SoSupport.OpenFile(GetAssetFullPath(path));
        }

        public void IndexPdf(string assetId, string content, List<Dictionary<string, object>> annotations = null)
        {
            // The text comes from the UI's own extraction, answering DbNeedExtractPdf. The asset
            // must name its item.
            var itemId = Db.GetDocument(assetId)?.GetString(DbDocKeyConst.Item);
            if (itemId == null)
            {
                throw new WsRpcException("Asset not found: " + assetId, 404);
            }
            Fts.AddIndex(new SoDbFtsIndexTask(assetId, itemId, "AST", content) { PdfAnnotations = annotations });
            // Tells the UI that the item's pdf annotations were re-indexed.
            DbAnnotationUpdated?.Invoke(this, new DbAnnotationUpdatedArgs(itemId));
        }

        public string[] QueryItems(string rule)
        {
            return _advQuery.QueryItems(rule);
        }

        public List<FtsSearchResult> Search(string query, bool simpleMode)
        {
            return Fts.Search(query, simpleMode);
        }

        /// <summary>
        /// Items per tag id and per group id.
        /// </summary>
        public Dictionary<string, object> GetUsage()
        {
            // A cached result is returned as is until ClearUsageCache runs.
            var usage = _usageCache;
            if (usage != null)
            {
                return usage;
            }
            var tags = new Dictionary<string, int>();
            var groups = new Dictionary<string, int>();
            foreach (var row in QueryType("I"))
            {
                var item = row.GetDictionary(DbName);
                foreach (var tag in item.GetStringArray(DbDocKeyConst.Tags))
                {
                    tags[tag] = tags.TryGetValue(tag, out var n) ? n + 1 : 1;
                }
                var group = item.GetString(DbDocKeyConst.Group);
                // The group field is read as a single string, or as a string array when GetString
                // gives null. Empty ids are skipped. For example, two items in group "g" give
                // groups["g"] = 2.
                foreach (var g in group != null ? new[] { group } : item.GetStringArray(DbDocKeyConst.Group))
                {
                    if (string.IsNullOrEmpty(g)) continue;
                    groups[g] = groups.TryGetValue(g, out var n) ? n + 1 : 1;
                }
            }
            usage = new Dictionary<string, object> { { "tags", tags }, { "groups", groups } };
            _usageCache = usage;
            return usage;
        }

        public string GetUserPreference()
        {
            return Db.GetDocument(DbDocIdConst.UserPreference)?.GetString(DbDocKeyConst.UserPrefData);
        }

        public List<object> GetVersions()
        {
            // Timestamps, oldest first, as CreateDbVersionIfNeeded appended them; empty when no
            // backup exists.
            return Db.GetDocument(DbDocIdConst.Versions)?.GetArray(DbDocKeyConst.VersionHistory)?.ToList() ?? new List<object>();
        }

        /// <summary>
        /// Puts the backup in place of the database and reopens it; the version list is kept. The
        /// index then drops the notes and assets of the replaced database and takes those of the
        /// backup; an asset whose file is gone is skipped.
        /// </summary>
        public void RestoreVersion(long ctime)
        {
            // The path is built the same way CreateDbVersionIfNeeded names the copy.
            var backup = Path.Combine(_path, "versions", ctime.ToString(), DbName + ".cblite2");
            if (!Directory.Exists(backup))
            {
                throw new WsRpcException("Version not found: " + ctime, 404);
            }
            // Read before closing, so the version list survives the swap and overwrites the
            // backup's own older list.
            var versions = Db.GetDocument(DbDocIdConst.Versions)?.ToDictionary();
            // The ids of indexed notes and assets belong to the database being replaced, so they
            // must be collected before it closes.
            var indexed = QueryType("N").Concat(QueryType("AST")).Select(r => r.GetDictionary(DbName).GetString(DbDocKeyConst.Id)).ToList();
            _advQuery.Dispose();
            Db.Close();
            var current = Path.Combine(_path, DbName + ".cblite2");
            Directory.Delete(current, true);
            SoUtil.CopyDirectory(backup, current);
            // Reopening also rebuilds the advanced queries and the root group if it is missing.
            OpenDatabase();
            if (versions != null)
            {
                Db.Save(new MutableDocument(DbDocIdConst.Versions, versions));
            }
            ClearUsageCache();
            if (indexed.Count > 0)
            {
                // The old entries go first, then every note and asset of the restored database is
                // indexed again.
                Fts.DeleteIndex(indexed);
            }
            foreach (var row in QueryType("N").Concat(QueryType("AST")))
            {
                var doc = row.GetDictionary(DbName);
                var id = doc.GetString(DbDocKeyConst.Id);
                var itemId = doc.GetString(DbDocKeyConst.Item);
                if (doc.GetString(DbDocKeyConst.Type) == "N")
                {
                    IndexNote(id, itemId, doc.GetString(DbDocKeyConst.Markdown));
                    continue;
                }
                var file = new FileInfo(GetAssetFullPath(doc.GetString(DbDocKeyConst.Path)));
                if (file.Exists)
                {
                    // Blocks until the asset is indexed, since this method is synchronous.
                    IndexAsset(id, itemId, file).Wait();
                }
            }
            Log.Information("Library restored to {0}", ctime);
            DbRestored?.Invoke(this, new DbRestoredArgs(ctime));
        }

        #endregion
    }
}
