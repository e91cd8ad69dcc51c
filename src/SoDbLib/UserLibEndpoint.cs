using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Couchbase.Lite.Query;
using Serilog;

namespace SoDbLib
{
    /// <summary>
    /// Keeps the asset documents in step with the files stored under the library's assets folder.
    /// It is ready once when the library opens and again after the files there change.
    /// </summary>
    internal class UserLibEndpoint : SyncEndpoint
    {
        private FileSystemWatcher _watcher;
        private int _delay;

        internal UserLibEndpoint(SyncManager manager) : base(manager)
        {
            var folder = Path.Combine(manager.Doc.LibPath, "assets");
            SoUtil.EnsureDirectory(folder);
            _watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            _watcher.Changed += OnAssetsChanged;
            _watcher.Created += OnAssetsChanged;
            _watcher.Deleted += OnAssetsChanged;
            _watcher.Renamed += OnAssetsChanged;
            _watcher.EnableRaisingEvents = true;
            IsSyncReady = true;
        }

        private void OnAssetsChanged(object sender, FileSystemEventArgs e)
        {
            // A burst of changes is handled once, 1 s after the last one.
            SoUtil.ClearTimeout(_delay);
            _delay = SoUtil.SetTimeout(() => IsSyncReady = true, 1000);
        }

        internal void Stop()
        {
            SoUtil.ClearTimeout(_delay);
            if (_watcher == null) return;
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
        }

        /// <summary>
        /// A stored file that is gone takes its asset and index entries along; one whose mtime
        /// differs from the asset's is extracted and indexed again. Returns the owning items.
        /// </summary>
        protected override HashSet<string> Sync()
        {
            var changed = new HashSet<string>();
            var doc = Manager.Doc;
            try
            {
                var db = doc.Db;
                List<Couchbase.Lite.DictionaryObject> assets;
                using (var q = QueryBuilder.Select(SelectResult.All()).From(DataSource.Database(db))
                           .Where(DbDocKeyConst.ExpType.EqualTo(Expression.String("AST"))))
                {
                    assets = q.Execute().Select(r => r.GetDictionary("db")).ToList();
                }
                foreach (var asset in assets)
                {
                    var path = asset.GetString(DbDocKeyConst.Path) ?? "";
                    if (!Extensions.IsPathStartsWithFolder(path, "assets")) continue;
                    var id = asset.GetString(DbDocKeyConst.Id);
                    var itemId = asset.GetString(DbDocKeyConst.Item);
                    var file = new FileInfo(doc.GetAssetFullPath(path));
                    if (!file.Exists)
                    {
                        Log.Information("[Sync] Asset file gone: {0}", id);
                        db.ApDelete(db.GetDocument(id));
                        doc.Fts.DeleteIndex(id);
                        changed.Add(itemId);
                        continue;
                    }
                    var mtime = file.LastWriteTimeUtc.UtcTimestamp();
                    if (mtime == asset.GetLong(DbDocKeyConst.FileMTime)) continue;
                    Log.Information("[Sync] Asset file changed: {0}", id);
                    db.ApUpdate(db.GetDocument(id).ToApMutable().SetLong(DbDocKeyConst.FileMTime, mtime));
                    doc.IndexAsset(id, itemId, file).Wait();
                    changed.Add(itemId);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "[Sync] User library sync failed");
            }
            return changed;
        }
    }
}
