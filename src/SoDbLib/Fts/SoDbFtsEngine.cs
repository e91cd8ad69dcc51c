/*
 * Keeps one Lucene full-text index per directory path, shared through a static map that Acquire
 * fills and Release empties. Indexing requests go into a blocking queue whose handler writes each
 * task, plus one extra document of type ANNO per usable PDF annotation, by refilling a single
 * reused Document and then flushing. Flushing commits the writer, refreshes the SearcherManager
 * and raises DbFtsUpdated, but an unforced flush within the 8-unit window is deferred to a timer.
 * Search parses the text against the content field, takes the top hits and trims each one's best
 * highlighted fragment to a snippet of about 250 characters. Release drops the acquired flag and,
 * on a background task, swaps the queue, flushes, waits for merges and disposes only if no Acquire
 * came in meanwhile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Search.Highlight;
using Lucene.Net.Search.Spans;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Newtonsoft.Json;
using Serilog;
using SoDbLib;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SoDbLib.Fts
{
    internal class SoDbFtsEngine
    {
        /// <summary>
        /// Used both by the writer config and the query parser, so indexing and parsing run under
        /// the same version rules.
        /// </summary>
        internal const LuceneVersion MATCH_LUCENE_VERSION = LuceneVersion.LUCENE_48;
        /// <summary>
        /// Keyed by index path. Entries are looked up, added and removed only under lock(_engines),
        /// in Acquire and Release.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SoDbFtsEngine> _engines = new ConcurrentDictionary<string, SoDbFtsEngine>();
        /// <summary>
        /// Handled by FtsTaskHandler. Release replaces this queue with a fresh one, so it is not
        /// readonly.
        /// </summary>
        private SoBlockingCollection<SoDbFtsIndexTask> _ftsPendingTasks;
        private readonly QueryParser queryParser;
        private readonly Analyzer analyzer;
        private IndexWriter writer;
        private SearcherManager searchManager;

        /// <summary>
        /// The one Document behind every write. Its five fields are overwritten before each
        /// UpdateDocument, so writes must not interleave, which the lock in FtsTaskHandler ensures.
        /// </summary>
        private readonly Document document;

        private readonly StringField idField;
        private readonly StringField itemIdField;
        private readonly StringField parentIdField;
        private readonly StringField typeField;
        private readonly Field contentField;
        
        private readonly string indexPath;
        /// <summary>
        /// True after Acquire and false after Release. It is checked before each write and again
        /// before disposal, so an Acquire during a pending Release keeps the engine alive.
        /// </summary>
        private bool _acquired = false;
        /// <summary>
        /// Set when a flush was deferred. Release reads it to decide whether a final forced commit
        /// is needed.
        /// </summary>
        private bool _needFlush = false;
        
        /// <summary>
        /// Handle of the pending deferred-flush timer, or -1 when none is scheduled.
        /// </summary>
        private int _flushCommitTO = -1;
        /// <summary>
        /// Time of the last successful commit, in the units of Extensions.UtcTimestamp. FlushWriter
        /// compares it with the current time.
        /// </summary>
        private long lastFlushTS = 0;

        private SoDbFtsEngine(string indexPath)
        {
            _ftsPendingTasks = new SoBlockingCollection<SoDbFtsIndexTask>(FtsTaskHandler, 1);
            this.indexPath = indexPath;
            document = new Document();

            idField = new StringField("id", "", Field.Store.YES);
            itemIdField = new StringField("itemId", "", Field.Store.YES);
            parentIdField = new StringField("parentId", "", Field.Store.YES);
            typeField = new StringField("type", "", Field.Store.YES);
            // Content is stored with term vectors, positions and offsets, so the highlighter in
            // Search can read tokens and offsets from the index.
            var docFieldType = new FieldType(TextField.TYPE_STORED)
            {
                StoreTermVectorOffsets = true,
                StoreTermVectors = true,
                StoreTermVectorPositions = true
            };
            docFieldType.Freeze();
            contentField = new Field("content", "", docFieldType);

            document.Add(idField);
            document.Add(itemIdField);
            document.Add(parentIdField);
            document.Add(typeField);
            document.Add(contentField);
            analyzer = new MultiplexAnalyzer();

            var indexConfig = new IndexWriterConfig(MATCH_LUCENE_VERSION, analyzer)
            {
                OpenMode = OpenMode.CREATE_OR_APPEND,
            };
            // CREATE_OR_APPEND opens the index already at the path, or creates one if none exists.
            writer = new IndexWriter(FSDirectory.Open(indexPath), indexConfig);

            queryParser = new MultiFieldQueryParser(MATCH_LUCENE_VERSION, new[] { "content" }, analyzer);
            // A near-real-time manager over the writer with deletes applied. Searchers see new
            // writes after MaybeRefresh, even before a commit.
            searchManager = new SearcherManager(writer, true, null);
        }

        /// <summary>
        /// UpdateDocument replaces any document that has the same id term, so indexing an object
        /// again overwrites it instead of adding a copy.
        /// </summary>
        private void _FtsAddTaskDocToDb(SoDbFtsIndexTask task)
        {
            idField.SetStringValue(task.ObjectId);
            itemIdField.SetStringValue(task.ItemId);
            parentIdField.SetStringValue(task.ItemId);
            typeField.SetStringValue(task.Type);
            contentField.SetStringValue(task.Content);
            // Checked after the fields are set but before the write. Tasks still queued after
            // Release cleared the flag are dropped, not written.
            if (!_acquired)
            {
                Log.Information("[FTS] Abort because engine is released");
                return;
            }
            writer.UpdateDocument(new Term("id", task.ObjectId), document);

            if (task.PdfAnnotations != null)
            {
                foreach (var pdfAnnoData in task.PdfAnnotations)
                {
                    try
                    {
                        string annotationId = pdfAnnoData.TryGetString("id");
                        string title = pdfAnnoData.TryGetString("title");
                        var contents = pdfAnnoData.TryGetString("contents");
                        // Joins title and contents with a newline when both are set, otherwise
                        // uses contents alone. "Note" plus "check" gives "Note\ncheck". A title
                        // with empty contents leaves nothing, so the check below skips that
                        // annotation.
                        if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(contents))
                        {
                            title = title + "\n" + contents;
                        }
                        else
                        {
                            title = contents;
                        }

                        if (!string.IsNullOrEmpty(annotationId) && !string.IsNullOrEmpty(title))
                        {
                            // parentId holds the owning object's id, which lets DeleteIndex remove
                            // an object's annotations through the parentId term.
                            idField.SetStringValue(annotationId);
                            itemIdField.SetStringValue(task.ItemId);
                            parentIdField.SetStringValue(task.ObjectId);
                            typeField.SetStringValue("ANNO");
                            contentField.SetStringValue(title);
                            if (!_acquired)
                            {
                                Log.Information("[FTS] Abort because engine is released");
                                return;
                            }
                            writer.UpdateDocument(new Term("id", annotationId), document);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one annotation is logged, and the loop goes on to the next.
                        Log.Error(ex, "[FTS] AddIndex for pdf annotation err");
                    }
                }
            }
            // One unforced flush per task, after the main document and all its annotations.
            FlushWriter();
        }

        /// <summary>
        /// Runs each queued task. On OutOfMemoryException it disposes the writer and searcher
        /// manager, reopens both on the same path and retries the task once. Any other failure is
        /// only logged.
        /// </summary>
        private void FtsTaskHandler(SoDbFtsIndexTask task, object context)
        {
            // The old queue may still drain after Release swapped in a new one; both share the one
            // document and its fields.
            lock (document)
            try
            {
                _FtsAddTaskDocToDb(task);
            }
            catch (OutOfMemoryException ex)
            {
                Log.Error(ex, "[FTS] AddIndex OOM err");
                try
                {
                    writer.Dispose();
                }
                catch (Exception ex2)
                {
                    Log.Error(ex2, "[FTS] AddIndex dispose0 err");
                }
                try
                {
                    searchManager.Dispose();
                }
                catch (Exception ex3)
                {
                    Log.Error(ex3, "[FTS] AddIndex dispose1 err");
                }
                // Rebuilt with a default IndexWriterConfig, whose OpenMode in Lucene 4.8 is
                // CREATE_OR_APPEND, so the existing index is reopened.
                writer = new IndexWriter(FSDirectory.Open(indexPath), new IndexWriterConfig(MATCH_LUCENE_VERSION, analyzer));
                searchManager = new SearcherManager(writer, true, null);
                try
                {
                    _FtsAddTaskDocToDb(task);
                }
                catch (Exception ex3)
                {
                    Log.Error(ex3, "[FTS] AddIndex err after retry");
                }
            }
            catch (Exception exx)
            {
                Log.Error(exx, "[FTS] AddIndex err");
            }
        }

        internal static SoDbFtsEngine Acquire(string indexPath)
        {
            // Under the same lock as the disposal in Release, so an engine is either kept alive or
            // already gone from the map.
            lock (_engines)
            {
                // Creates the engine the first time a path is requested. Later calls return the
                // same instance.
                if (!_engines.TryGetValue(indexPath, out var engine))
                {
                    Log.Debug("[FTS] Creating new fts for {0}", indexPath);
                    engine = new SoDbFtsEngine(indexPath);
                    _engines[indexPath] = engine;
                }

                // Also set on a reused engine, which cancels a pending Release: its background
                // task rechecks this flag under the same lock before disposing.
                engine._acquired = true;
                return engine;
            }
        }

        /// <summary>
        /// Returns at once. The queue swap, final flush, merge wait and disposal all run on the
        /// thread pool.
        /// </summary>
        internal void Release()
        {
            _acquired = false;
            Task.Run(() =>
            {
                var oldQu = _ftsPendingTasks;
                // New AddIndex calls go to the fresh queue, while the old one is marked complete
                // for adding.
                _ftsPendingTasks = new SoBlockingCollection<SoDbFtsIndexTask>(FtsTaskHandler, 1);
                oldQu.CompleteAdding();
                // Forced, so a deferred flush is committed now, even inside the 8-unit window.
                if (_needFlush)
                {
                    Log.Debug("[FTS] Flush writer for releasing");
                    FlushWriter(true);
                }
                if (!_acquired)
                {
                    Log.Debug("[FTS] Waiting for writer to merge");
                    writer.WaitForMerges();
                    Log.Debug("[FTS] Merge done.");
                }
                // Final check under the map lock. If Acquire ran after the flag was cleared, the
                // engine stays in the map with its writer open.
                lock (_engines)
                {
                    if (!_acquired)
                    {
                        _engines.TryRemove(indexPath, out var engine);
                        searchManager.Dispose();
                        analyzer.Dispose();
                        writer.Dispose();
                    }
                }
            });
        }

        internal void AddIndex(SoDbFtsIndexTask task)
        {
            // Only a null Content is dropped. An empty string is still queued and indexed.
            if (task.Content == null)
            {
                Log.Information("[Fts] Ignore empty content {0}");
                return;
            }

            _ftsPendingTasks.Add(task);
        }

        internal void DeleteIndex(string objectId)
        {
            DeleteIndex(new List<string>() {objectId});
        }

        /// <summary>
        /// Removes documents whose id matches and documents whose parentId matches, so annotations
        /// go with their object. The commit is forced, so the deletion is visible at once.
        /// </summary>
        internal void DeleteIndex(IEnumerable<string> objectIds)
        {
            try
            {
                writer.DeleteDocuments(objectIds.Select(id => new Term("id", id)).ToArray());
                writer.DeleteDocuments(objectIds.Select(id => new Term("parentId", id)).ToArray());
                FlushWriter(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[FTS] Failed to remove docs");
            }
        }

        public event EventHandler<EventArgs> DbFtsUpdated;

        /// <summary>
        /// Each call first cancels any pending timer, so at most one deferred flush waits. Example:
        /// last commit at 100 and a call at 105 gives 5 &lt; 8, so it defers and re-arms the timer.
        /// A call at 108 or later commits.
        /// </summary>
        private void FlushWriter(bool force = false)
        {
            if (writer == null) return;
            if (_flushCommitTO != -1)
            {
                // Clear previous timer
                SoUtil.ClearTimeout(_flushCommitTO);
                _flushCommitTO = -1;
            }

            var t = Extensions.UtcTimestamp(DateTime.UtcNow);
            
            // Ignore request if last flush time is within 8 sec
            if (!force && t - lastFlushTS < 8L)
            {
                Log.Debug("[FTS] Skip flushing.");
                _needFlush = true;
                _flushCommitTO = SoUtil.SetTimeout((() =>
                {
                    // The timer calls the unforced path, so it may defer again if another commit
                    // happened in the meantime.
                    FlushWriter();
                }), (double) 8000);
                return;
            }
            
            try
            {
                // Commit makes the changes durable. MaybeRefresh then lets later Search calls see
                // them, and only after that do the timestamp and the flag reset.
                writer.Flush(true, true);
                writer.Commit();
                searchManager.MaybeRefresh();
                lastFlushTS = t;
                _needFlush = false;
                DbFtsUpdated?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[FTS] Commit fail");
            }
        }

        public List<FtsSearchResult> Search(string queryString, bool simpleMode, int maxResultCount = 20)
        {
            if (string.IsNullOrEmpty(queryString))
            {
                return new List<FtsSearchResult>();
            }
            
            // Turns colons, brackets and braces into spaces, so field prefixes and range syntax
            // can't be expressed. "title:foo" becomes "title foo".
            queryString = Regex.Replace(queryString, @"[\:\[\]\{\}]", " ");

            if (simpleMode)
            {
                // Wraps the whole input as one phrase with slop 4. fast search becomes "fast
                // search"~4, which matches the words within a distance of four positions.
                queryString = '"' + queryString + "\"~4";
            }
            
            Query query;
            try
            {
                query = queryParser.Parse(queryString);
            }
            catch (ParseException ex)
            {
                // Text the parser cannot read, such as an unbalanced quote, finds nothing.
                Log.Error(ex, "[FTS] Search err");
                return new List<FtsSearchResult>();
            }
            Log.Debug($"[FTS Query Debug] Query: {query}");

            // Paired with Release in finally. Every acquired searcher must go back to the manager
            // so its reader can be released.
            var searcher = searchManager.Acquire();
            try
            {
                var docs = searcher.Search(query, maxResultCount);
                Log.Debug($"[FTS] TotalHits: {docs.TotalHits}");

                var scorer = new QueryScorer(query);
                var formatter = new SimpleHTMLFormatter();
                var highlighter = new Highlighter(formatter, scorer) {TextFragmenter = new SimpleSpanFragmenter(scorer)};
                var nonWordRegex = new Regex(@"[^\d\w-]");
                
                return docs.ScoreDocs
                    .Select(scoreDoc =>
                    {
                        int docId = scoreDoc.Doc;
                        var doc = searcher.Doc(docId);
                        var content = doc.Get("content");

                        // Asks for up to 3 fragments without merging adjacent ones. The token
                        // stream comes from the stored term vectors when they exist.
                        var fragments = highlighter.GetBestTextFragments(
                            TokenSources.GetAnyTokenStream(searcher.IndexReader, docId, "content", analyzer),
                            content, false, 3);

                        // Starts at 0 and needs a strictly higher score, so a hit whose fragments
                        // all score 0 keeps bestFragment null and is filtered out.
                        float maxScore = 0;
                        TextFragment? bestFragment = null;
                        foreach (var fragment in fragments)
                        {
                            if (fragment != null && fragment.Score > maxScore)
                            {
                                bestFragment = fragment;
                                maxScore = fragment.Score;
                            }
                        }

                        if (bestFragment != null)
                        {
                            string snippetString = bestFragment.ToString();
                            // SimpleHTMLFormatter marks matches as <B>…</B>. With no marker, the
                            // window starts at 0.
                            int startHighlightPos = snippetString.IndexOf("<B>");
                            if (startHighlightPos == -1)
                            {
                                startHighlightPos = 0;
                            }
                            snippetString = snippetString.Substring(0, Math.Min(startHighlightPos + 250, snippetString.Length));
                            int endHighlightPos = snippetString.LastIndexOf("</B>");
                            // LastIndexOf gives the start of the last "</B>". Adding 3 makes the
                            // end the index of its final ">", an inclusive position.
                            endHighlightPos = endHighlightPos == -1 ? snippetString.Length - 1 : endHighlightPos + 3;
                            
                            int leftCharSize = startHighlightPos;
                            int rightCharSize = snippetString.Length - 1 - endHighlightPos;
                            // The characters left over from 250 after the highlighted span.
                            // Example: length 350, start 100, end 179 gives left 100, right 170
                            // and wing 170. The smaller side gets min(85, 100) = 85, the other
                            // gets 85, so the result is 15..264.
                            int wingSize = 250 - (endHighlightPos - startHighlightPos + 1);
                            if (wingSize > 0)
                            {
                                int smallerSize = Math.Min(leftCharSize, rightCharSize);
                                int biggerSize = Math.Max(leftCharSize, rightCharSize);
                                smallerSize = Math.Min(wingSize / 2, smallerSize);
                                biggerSize = Math.Min(wingSize - smallerSize, biggerSize);
                                if (leftCharSize < rightCharSize)
                                {
                                    startHighlightPos -= smallerSize;
                                    endHighlightPos += biggerSize;
                                }
                                else
                                {
                                    startHighlightPos -= biggerSize;
                                    endHighlightPos += smallerSize;
                                }
                                startHighlightPos = Math.Max(0, startHighlightPos);
                                endHighlightPos = Math.Min(snippetString.Length - 1, endHighlightPos);
                                int compButt = 20;
                                // Scans back at most 20 characters for a character that is not a
                                // digit, letter, underscore or hyphen, and starts just after it so
                                // the snippet doesn't begin mid-word. If none is found, the start
                                // stays put.
                                for (int j = startHighlightPos - 1; j >= 0 && compButt > 0; j--, compButt--)
                                {
                                    if (nonWordRegex.IsMatch(snippetString.Substring(j, 1)))
                                    {
                                        startHighlightPos = j + 1;
                                        break;
                                    }
                                }
                                compButt = 20;
                                // Same scan forward from the end, stopping just before the first
                                // such character within 20 positions.
                                for (int j = endHighlightPos + 1; j < snippetString.Length && compButt > 0; j++, compButt--)
                                {
                                    if (nonWordRegex.IsMatch(snippetString.Substring(j, 1)))
                                    {
                                        endHighlightPos = j - 1;
                                        break;
                                    }
                                }
                            }
                            // Start and end are both inclusive, hence the +1 on the length.
                            snippetString = snippetString.Substring(startHighlightPos, endHighlightPos - startHighlightPos + 1);
                            return new FtsSearchResult(doc.Get("id"), doc.Get("itemId"), doc.Get("parentId"), doc.Get("type"),
                                snippetString);
                        }

                        return null;
                    })
                    .Where(f => f != null)
                    .ToList()!;
            }
            catch (Exception ex)
            {
                // Any error while reading hits or highlighting is logged, and the call falls
                // through to an empty list.
                Log.Error(ex, "[FTS] Search err");
            }
            finally
            {
                searchManager.Release(searcher);
            }
            
            return new List<FtsSearchResult>();
        }


    }
}
