/*
 * Converts Couchbase Lite documents into plain dictionaries and prepares item dictionaries for
 * saving. DbDocKeyConst holds the stored property names that every other type reads and writes.
 * Each FromDbObject accepts either a document or one wrapped under a lone "db" key, and copies a
 * fixed set of fields. DbItem also counts the assets and notes linked to an item through two
 * queries. FormatBeforeCommit normalises arrays, dates and durations. The two Cleanse overloads
 * trim and fill fields to the per-doctype name set that _getPropsOf builds once and caches.
 */
namespace SoDbLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Couchbase.Lite;
    using Couchbase.Lite.Query;

    /// <summary>
    /// Stored property names, grouped by the kind of document that uses them. A stored name can be
    /// shorter than its constant's name: Abstract is "abstr" and Journal is "jrnl".
    /// </summary>
    internal static class DbDocKeyConst
    {
        #region common

        /// <summary>
        /// Type is the stored "_t" field. Its codes "AST" and "N" are what DbItem's count queries
        /// match for assets and notes.
        /// </summary>
        internal const string
            Id = "id",
            Type = "_t",
            Name = "name",
            Items = "items",
            Item = "item";
        #endregion

        #region group & tag

        internal const string
            Color = "color",
            Index = "index",
            Rule = "rule",
            Parent = "parent";
        #endregion

        #region asset

        internal const string
            IsLink = "link";
        #endregion

        #region note,file

        internal const string
            Title = "title",
            Subtitle = "subtitle",
            Abstract = "abstr",
            Extra = "extra",
            Archive = "archive",
            ArchiveLoc = "archloc",
            Edition = "edition",
            Series = "series",
            Seriesno = "seriesno",
            Volume = "volume",
            Volumecnt = "volumecnt",
            Page = "page",
            Pagecnt = "pagecnt",
            Container = "container",
            Place = "place",
            Distr = "distr",
            Isbn = "isbn",
            Url = "url",
            Medium = "medium",
            Lang = "lang",
            Size = "size",
            Duration = "duration",
            History = "history",
            Event = "event",
            Doi = "doi",
            Issn = "issn",
            Genre = "genre",
            Section = "section",
            No = "no",
            Session = "sssn",
            Issue = "issue",
            Journal = "jrnl",
            Country = "cntry",
            Assignee = "assgn",
            Authority = "auth",
            Appno = "appno",
            Status = "status",
            Group = "group",
            Tags = "tags",
            Keywords = "keywords";
        #endregion

        #region note,item

        /// <summary>
        /// AssetCount and NoteCount are not read from stored data; DbItem.FromDbObject computes
        /// them for each item and adds them.
        /// </summary>
        internal const string
            AssetCount = "c_asset",
            NoteCount = "c_note",
            Notes = "notes",
            Assets = "assets",
            Path = "path",
            PathName = "pathname",
            Marked = "marked",
            Rating = "rating",
            DocType = "doctype",
            Author0 = "au0",
            Author1 = "au1",
            Author2 = "au2",
            Author3 = "au3",
            Author4 = "au4",
            ModifyTime = "_mtime",
            ImportAt = "importat",
            OpenAt = "openat",
            Date = "date",
            AccessDate = "accessd",
            FileDate = "filedate";
        #endregion

        #region note

        internal const string
            Html = "html",
            Header = "header",
            Markdown = "md",
            Excerpt = "excerpt",
            Files = "files",
            FileMTime = "filemtime";
        #endregion

        #region version & sync

        internal const string
            UserPrefData = "upd",
            VersionId = "versionid",
            VersionHistory = "verhistory",
            VersionTime = "vermtime",
            TypeOfPropertyMeta = "_tt";
        #endregion

        /// <summary>
        /// Reads the "id" column of a query row, so the query must select that property under the
        /// name "id".
        /// </summary>
        internal static string ConvertResultToId(Result row)
        {
            return row.GetString(Id);
        }

        /// <summary>
        /// This is a property expression for "_t", built once and shared. DbItem.FromDbObject
        /// compares it with "AST" and "N" when counting an item's assets and notes.
        /// </summary>
        internal static IExpression ExpType { get; } = Expression.Property(Type);
    }

    /// <summary>
    /// Groups in database
    /// </summary>
    internal struct DbGroup
    {
        /// <summary>
        /// Returns id, name, rule, parent and index. The stored rule text is not returned; it
        /// becomes a flag that is true when a non-empty rule string exists.
        /// </summary>
        internal static Dictionary<string, object> FromDbObject(IDictionaryObject obj)
        {
            var doc = obj;
            // A dictionary whose only key is "db" is treated as a wrapper, and its inner
            // dictionary is read instead. Any other shape, including one that has "db" beside
            // other keys, is read directly.
            if (obj.Keys.Count == 1 && obj.Keys.First() == "db") {
                doc = obj.GetDictionary("db");
            }
            var id = doc.GetString(DbDocKeyConst.Id);
            // The stored id "ap_rg_" is reported as "-1", and "-1" then acts as the root of the
            // group tree.
            if (id == "ap_rg_") { id = "-1"; }

            var parent = doc.GetString(DbDocKeyConst.Parent);
            // Example: a group with id "g1" and no parent gets parent "-1". The root itself keeps
            // its null or empty parent.
            if (string.IsNullOrEmpty(parent) && id != "-1") { parent = "-1"; }

            return new Dictionary<string, object>
            {
                [DbDocKeyConst.Id] = id,
                [DbDocKeyConst.Name] = doc.GetString(DbDocKeyConst.Name),
                [DbDocKeyConst.Rule] = !string.IsNullOrEmpty(doc.GetString(DbDocKeyConst.Rule)),
                [DbDocKeyConst.Parent] = parent,
                [DbDocKeyConst.Index] = doc.GetInt(DbDocKeyConst.Index),
            };
        }
    }

    /// <summary>
    /// Tags in database
    /// </summary>
    internal struct DbTag
    {
        /// <summary>
        /// Copies id, name, color and index exactly as stored, after the same "db" unwrapping as
        /// the other readers.
        /// </summary>
        internal static Dictionary<string, object> FromDbObject(IDictionaryObject obj)
        {
            var doc = obj;
            if (obj.Keys.Count == 1 && obj.Keys.First() == "db") {
                doc = obj.GetDictionary("db");
            }
            return new Dictionary<string, object> {
                [DbDocKeyConst.Id] = doc.GetString(DbDocKeyConst.Id),
                [DbDocKeyConst.Name] = doc.GetString(DbDocKeyConst.Name),
                [DbDocKeyConst.Color] = doc.GetString(DbDocKeyConst.Color),
                [DbDocKeyConst.Index] = doc.GetInt(DbDocKeyConst.Index)
            };
        }
    }

    /// <summary>
    /// Assets in database
    /// </summary>
    internal struct DbAsset
    {
        /// <summary>
        /// Returns id, the stored pathname as the name, and a link flag. The flag is true unless
        /// Extensions.IsPathStartsWithFolder finds the path inside the "assets" folder.
        /// </summary>
        internal static Dictionary<string, object> FromDbObject(IDictionaryObject obj)
        {
            var doc = obj;
            if (obj.Keys.Count == 1 && obj.Keys.First() == "db") {
                doc = obj.GetDictionary("db");
            }

            // A missing path is passed on as an empty string rather than null.
            var path = doc.GetString("path") ?? "";

            return new Dictionary<string, object> {
                [DbDocKeyConst.Id] = doc.GetString(DbDocKeyConst.Id),
                [DbDocKeyConst.Name] = doc.GetString(DbDocKeyConst.PathName),
                [DbDocKeyConst.IsLink] = !Extensions.IsPathStartsWithFolder(path, "assets")
            };
        }
    }

    /// <summary>
    /// Markdown notes in database
    /// </summary>
    internal struct DbNote
    {
        /// <summary>
        /// Copies markdown, rendered html, header, excerpt and the "_mtime" modify time; other
        /// stored fields are left out.
        /// </summary>
        internal static Dictionary<string, object> FromDbObject(IDictionaryObject obj)
        {
            var doc = obj;
            if (obj.Keys.Count == 1 && obj.Keys.First() == "db") {
                doc = obj.GetDictionary("db");
            }

            return new Dictionary<string, object> {
                [DbDocKeyConst.Id] = doc.GetString(DbDocKeyConst.Id),
                [DbDocKeyConst.Markdown] = doc.GetString(DbDocKeyConst.Markdown),
                [DbDocKeyConst.Html] = doc.GetString(DbDocKeyConst.Html),
                [DbDocKeyConst.Header] = doc.GetString(DbDocKeyConst.Header),
                [DbDocKeyConst.Excerpt] = doc.GetString(DbDocKeyConst.Excerpt),
                [DbDocKeyConst.ModifyTime] = doc.GetLong(DbDocKeyConst.ModifyTime)
            };
        }
    }

    /// <summary>
    /// <para>BibTeX Entries in database, like aw,au,bk,cs,cp,doc,film,hear,jour,lt,ms,mgza,npa,pt,pc,ps,rb,rt,st,ts,vd,
    /// gnrc</para>
    /// <para>Reference: http://latexcommand.com/bibtex.html</para>
    /// </summary>
    internal struct DbItem
    {
        /// <summary>
        /// These keys hold string arrays: tags, keywords and the five author slots au0 to au4.
        /// FormatBeforeCommit turns a present null among them into an empty array. Cleanse fills a
        /// missing one with an empty array instead of an empty string.
        /// </summary>
        private static readonly string[] ArrayAttrs = {
            DbDocKeyConst.Tags,
            DbDocKeyConst.Keywords,
            DbDocKeyConst.Author0,
            DbDocKeyConst.Author1,
            DbDocKeyConst.Author2,
            DbDocKeyConst.Author3,
            DbDocKeyConst.Author4
        };

        /// <summary>
        /// Maps each doctype code to its allowed property names. It is built on the first
        /// _getPropsOf call and reused afterwards.
        /// </summary>
        private static Dictionary<string, HashSet<string>> _propsOfType;

        /// <summary>
        /// Copies every stored field except "_t", then adds c_asset and c_note: the counts of
        /// assets and notes whose "item" property equals this item's id. The item must have an "id"
        /// entry, because it is read with the dictionary indexer.
        /// </summary>
        internal static Dictionary<string, object> FromDbObject(IDictionaryObject obj, Database db)
        {
            var doc = obj;
            if (obj.Keys.Count == 1 && obj.Keys.First() == "db") {
                doc = obj.GetDictionary("db");
            }
            var item = doc.ToDictionary();
            item.Remove(DbDocKeyConst.Type);
            // Only list values are converted to object arrays. Strings are untouched because
            // IEnumerable<char> does not convert to IEnumerable<object>, and nested dictionaries
            // are untouched because their KeyValuePair entries do not convert either.
            foreach (var k in item.Where(kvp => kvp.Value is IEnumerable<object>).Select(kvp => kvp.Key).ToList()) {
                item[k] = (item[k] as IEnumerable<object>)?.ToArray();
            }
            var itemId = item["id"] as string;
            // Both queries count document ids with one "_t" code and the same "item" value. Each
            // query yields a single row whose column 0 holds the count.
            using (
                var queryAsset =
                    QueryBuilder.Select(SelectResult.Expression(Function.Count(Meta.ID)))
                        .From(DataSource.Database(db))
                        .Where(
                            DbDocKeyConst.ExpType.EqualTo(Expression.String("AST"))
                                .And(
                                    Expression.Property(DbDocKeyConst.Item)
                                        .EqualTo(Expression.String(itemId))))) {
                using (
                    var queryNote =
                        QueryBuilder.Select(SelectResult.Expression(Function.Count(Meta.ID)))
                            .From(DataSource.Database(db))
                            .Where(
                                DbDocKeyConst.ExpType.EqualTo(Expression.String("N"))
                                    .And(
                                        Expression.Property(DbDocKeyConst.Item)
                                            .EqualTo(Expression.String(itemId))))) {
                    item.Add(DbDocKeyConst.AssetCount, queryAsset.Execute().First().GetInt(0));
                    item.Add(DbDocKeyConst.NoteCount, queryNote.Execute().First().GetInt(0));
                }
            }

            return item;
        }

        /// <summary>
        /// Adds a companion key with a trailing underscore that holds the parsed date, e.g. "date"
        /// -&gt; "date_", and keeps the original text. An empty string gives 0. A missing key or a
        /// non-string value adds nothing.
        /// </summary>
        private static void _tryConvertOneDateAttr(IDictionary<string, object> item, string attr)
        {
            if (item.ContainsKey(attr)) {
                var val = item[attr] as string;
                if (val != null) {
                    item[attr + "_"] = string.IsNullOrEmpty(val) ? 0 : SoUtil.ParseDateString(val);
                }
            }
        }

        /// <summary>
        /// Returns the allowed keys for a doctype: the common fields, the au slots listed for that
        /// type, and its type-specific fields. Example: "aw" gives the 19 common names plus au0,
        /// au4, medium and size, 23 in all. A null or unknown code is not found in the cache, so
        /// the lookup throws.
        /// </summary>
        private static HashSet<string> _getPropsOf(string doctype)
        {
            // type name -> attrs
            if (_propsOfType == null) {
                // Every doctype allows these names, including "gnrc", whose own field list is
                // empty.
                var commonProp = new List<string> {
                    // general properties
                    "doctype",
                    "rating",
                    "marked",
                    "tags",
                    "group",
                    "title",
                    "subtitle",
                    "abstr",
                    "keywords",
                    "date",
                    "accessd",
                    "lang",
                    "url",
                    "archive",
                    "archloc",
                    "extra",
                    DbDocKeyConst.ModifyTime,
                    DbDocKeyConst.ImportAt,
                    DbDocKeyConst.OpenAt
                };
                // Type-specific fields for each doctype. Every key here must also appear in
                // authorGroupMap, because the build loop looks up that map with these keys.
                var authorMap = new Dictionary<string, string[]>
                {
                    ["aw"] = new[] { "medium", "size" },
                    ["au"] = new[] { "genre", "medium", "duration", "series", "volume", "place", "isbn" },
                    ["bk"] =
                        new[] { "edition", "distr", "series", "seriesno", "volumecnt", "volume", "pagecnt", "place", "isbn" },
                    ["bks"] =
                        new[] { "container", "edition", "distr", "series", "seriesno", "volumecnt", "volume", "page", "place", "isbn" },
                    ["cs"] = new[] { "auth", "no", "container", "volume", "history" },
                    ["cp"] = new[] { "container", "event", "volume", "page", "series", "place", "doi", "isbn" },
                    ["doc"] = new[] { "distr" },
                    ["film"] = new[] { "distr", "genre", "medium", "duration" },
                    ["hear"] = new[] { "distr", "section", "no", "volumecnt", "page", "auth", "sssn", "history", "place" },
                    ["jour"] = new[] { "container", "jrnl", "series", "volume", "issue", "page", "doi", "issn" },
                    ["lt"] = new[] { "genre" },
                    ["ms"] = new[] { "genre", "pagecnt", "place" },
                    ["mgza"] = new[] { "container", "volume", "issue", "page", "doi", "issn" },
                    ["npa"] = new[] { "container", "section", "page", "doi", "issn" },
                    ["pt"] = new[] { "cntry", "assgn", "auth", "no", "page", "appno", "issue", "filedate", "history", "status", "place" },
                    ["pc"] = new[] { "series", "no", "medium", "duration" },
                    ["ps"] = new[] { "genre", "event", "place" },
                    ["rb"] = new[] { "distr", "container", "no", "medium", "duration", "place" },
                    ["rt"] = new[] { "distr", "no", "genre", "series", "page", "place" },
                    ["st"] = new[] { "no", "container", "volume", "history", "page", "section", "sssn" },
                    ["ts"] = new[] { "genre", "distr", "pagecnt", "place" },
                    ["vd"] = new[] { "distr", "series", "volumecnt", "volume", "medium", "duration", "place", "isbn" },
                    ["gnrc"] = new string[] { }
                };

                // Lists which au slots each doctype uses, by number. Example: "cs" has 0, 2 and 4,
                // which become au0, au2 and au4.
                var authorGroupMap = new Dictionary<string, int[]>
                {
                    ["aw"] = new[] { 0, 4 },
                    ["au"] = new[] { 0, 1, 2, 4 },
                    ["bk"] = new[] { 0, 1, 2, 3, 4 },
                    ["bks"] = new[] { 0, 1, 2, 3, 4 },
                    ["cs"] = new[] { 0, 2, 4 },
                    ["cp"] = new[] { 0, 1, 2, 3, 4 },
                    ["doc"] = new[] { 0, 1, 2, 3, 4 },
                    ["film"] = new[] { 0, 1, 2, 3, 4 },
                    ["hear"] = new[] { 0, 4 },
                    ["jour"] = new[] { 0, 1, 2, 3, 4 },
                    ["lt"] = new[] { 0, 2, 4 },
                    ["mgza"] = new[] { 0, 2, 3, 4 },
                    ["ms"] = new[] { 0, 3, 4 },
                    ["npa"] = new[] { 0, 2, 3, 4 },
                    ["pt"] = new[] { 0, 2, 4 },
                    ["pc"] = new[] { 0, 4 },
                    ["ps"] = new[] { 0, 4 },
                    ["rb"] = new[] { 0, 1, 2, 3, 4 },
                    ["rt"] = new[] { 0, 2, 3, 4 },
                    ["st"] = new[] { 0, 4 },
                    ["ts"] = new[] { 0, 4 },
                    ["vd"] = new[] { 0, 1, 2, 3, 4 },
                    ["gnrc"] = new[] { 0, 4 }
                };

                _propsOfType = new Dictionary<string, HashSet<string>>();
                foreach (var t in authorMap) {
                    // Slot numbers are turned into names, e.g. [0, 4] -> "au0", "au4".
                    var authorProps = authorGroupMap[t.Key].Select(a => "au" + a).ToArray();
                    var props = new List<string>(authorProps.Length + commonProp.Count + t.Value.Length);
                    props.AddRange(commonProp);
                    props.AddRange(authorProps);
                    props.AddRange(t.Value);
                    // One HashSet per doctype, so both Cleanse overloads test each key with a
                    // single Contains call.
                    _propsOfType[t.Key] = new HashSet<string>(props);
                }
            }

            return _propsOfType[doctype];
        }

        /// <summary>
        /// Normalises an item dictionary in place before it is saved: null arrays, date text and
        /// duration text are converted. Keys that are absent stay absent.
        /// </summary>
        internal static void FormatBeforeCommit(IDictionary<string, object> properties)
        {
            foreach (var arrayAttr in ArrayAttrs) {
                if (properties.ContainsKey(arrayAttr) && properties[arrayAttr] == null) {
                    properties[arrayAttr] = new string[] { };
                }
            }
            // Each call may add date_, filedate_ or accessd_ beside the text value. Cleanse later
            // keeps such a companion only when its base name is allowed for the doctype.
            _tryConvertOneDateAttr(properties, DbDocKeyConst.Date);
            _tryConvertOneDateAttr(properties, DbDocKeyConst.FileDate);
            _tryConvertOneDateAttr(properties, DbDocKeyConst.AccessDate);
            // A non-empty duration string is replaced by the number from
            // SoUtil.ParseDurationString. An empty or non-string value is left unchanged.
            if (properties.ContainsKey(DbDocKeyConst.Duration)) {
                var duration = properties[DbDocKeyConst.Duration] as string;
                if (!string.IsNullOrEmpty(duration)) {
                    var value = SoUtil.ParseDurationString(duration);
                    // The parsed duration is written back unless parsing failed (-1); then the
                    // original string stays in place.
                    if (Math.Abs(value - -1) >= double.Epsilon) {
                        properties[DbDocKeyConst.Duration] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Runs FormatBeforeCommit first; the "date_" style keys it adds stay when the doctype lists
        /// the key they are parsed from.
        /// </summary>
        internal static void Cleanse(IDictionary<string, object> doc)
        {
            FormatBeforeCommit(doc);
            // The dictionary must hold doctype as a string. A missing key throws here; a null or
            // unknown code throws in _getPropsOf.
            var propSet = _getPropsOf(doc[DbDocKeyConst.DocType] as string);
            // The keys are copied to an array first, because entries are removed inside the loop.
            foreach (var k in doc.Keys.ToArray()) {
                if (k == DbDocKeyConst.Id || k == DbDocKeyConst.Type) { continue; }
                // TrimEnd strips trailing underscores, so a companion is checked by its base name.
                // Example: "filedate_" survives only when "filedate" is allowed, which among the
                // doctypes is "pt" alone.
                if (!propSet.Contains(k.TrimEnd('_'))) {
                    doc.Remove(k);
                }
            }
            // Each allowed key that is still missing gets a default: doctype "gnrc", rating and
            // openat 0, marked false, importat the current UTC timestamp, array keys an empty
            // array, and any other key, "_mtime" included, an empty string. Each continue moves on
            // to the next key of the foreach.
            foreach (var prop in propSet) {
                if (!doc.ContainsKey(prop)) {
                    switch (prop) {
                        case DbDocKeyConst.DocType:
                            doc[prop] = "gnrc";
                            continue;
                        case DbDocKeyConst.Rating:
                        case DbDocKeyConst.OpenAt:
                            doc[prop] = 0;
                            continue;
                        case DbDocKeyConst.Marked:
                            doc[prop] = false;
                            continue;
                        case DbDocKeyConst.ImportAt:
                            doc[prop] = DateTime.UtcNow.UtcTimestamp();
                            continue;
                    }
                    if (ArrayAttrs.Contains(prop)) {
                        doc[prop] = new string[] { };
                        continue;
                    }
                    doc[prop] = "";
                }
            }
        }

        /// <summary>
        /// <para>Correct the document before it's committed.</para>
        /// <para>Input:doc</para>
        /// <para>Output:return value means doc is changed or not</para>
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        internal static bool Cleanse(CblMutableDoc doc)
        {
            // Unlike the dictionary overload, no FormatBeforeCommit step runs here, so no new date
            // companions appear. Companions already stored are kept or dropped by the same
            // trimmed-name test.
            var propSet = _getPropsOf(doc.GetString(DbDocKeyConst.DocType));
            var dirty = false;
            foreach (var k in doc.Keys.ToArray()) {
                if (k == DbDocKeyConst.Id || k == DbDocKeyConst.Type) { continue; }
                if (!propSet.Contains(k.TrimEnd('_'))) {
                    // Only dropping a non-empty string or a non-empty array marks the doc as
                    // changed. Dropping empty values and filling defaults below leave the result
                    // false.
                    if (!string.IsNullOrEmpty(doc.GetString(k)) || doc.GetArrayCount(k) > 0) {
                        dirty = true;
                    }
                    doc.Remove(k);
                }
            }
            // The defaults are the same as in the dictionary overload, written through the
            // document's typed setters.
            foreach (var prop in propSet) {
                if (!doc.Contains(prop)) {
                    switch (prop) {
                        case DbDocKeyConst.DocType:
                            doc.SetString(prop, "gnrc");
                            continue;
                        case DbDocKeyConst.Rating:
                        case "openat":
                            doc.SetInt(prop, 0);
                            continue;
                        case DbDocKeyConst.Marked:
                            doc.SetBoolean(prop, false);
                            continue;
                        case DbDocKeyConst.ImportAt:
                            doc.SetLong(prop, DateTime.UtcNow.UtcTimestamp());
                            continue;
                    }
                    if (ArrayAttrs.Contains(prop)) {
                        doc.SetArray(prop, new MutableArrayObject(new string[] { }));
                        continue;
                    }
                    doc.SetString(prop, "");
                }
            }
            return dirty;
        }
    }
}
