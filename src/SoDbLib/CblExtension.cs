/*
 * Extension helpers for Couchbase Lite documents and query expressions. Writes keep a companion
 * document with id "<id>_meta" beside each document, holding per-field modification timestamps.
 * ApAdd creates it, ApUpdate stamps the changed fields, and ApDelete reduces both documents to a
 * type marker and "_mtime".
 */
using Couchbase.Lite;
using Couchbase.Lite.Query;
using System;
using System.Collections.Generic;

namespace SoDbLib
{
    internal static class CblExtension
    {
        /// <summary>
        /// A missing array gives an empty array instead of null.
        /// </summary>
        public static string[] GetStringArray(this IDictionaryObject doc, string key)
        {
            var val = doc.GetArray(key);
            if (val == null) return new string[0];
            var ret = new string[val.Count];
            for (var i = 0; i < val.Count; ++i)
            {
                ret[i] = val[i].String;
            }

            return ret;
        }

        /// <summary>
        /// Reads the "_mtime" timestamp and converts it with ConvertToDateTime.
        /// </summary>
        public static DateTime GetMTime(this IDictionaryObject doc)
        {
            var d = Convert.ToDouble(doc.GetLong("_mtime"));
            return d.ConvertToDateTime();
        }

        public static CblMutableDoc ToApMutable(this Document doc)
        {
            return new CblMutableDoc(doc.ToMutable());
        }

        /// <summary>
        /// Stamps "_mtime" with the current time and saves the document. If the meta document
        /// exists, each modified key is stamped there with the same time: "_t" is stored as "_tt",
        /// and "id" is skipped. Without a meta document, only the main document is saved.
        /// </summary>
        public static void ApUpdate(this Database db, CblMutableDoc doc)
        {
            var mtime = DateTime.UtcNow.UtcTimestamp();
            var newdoc = doc.Entity;
            newdoc.SetLong("_mtime", mtime);
            db.Save(newdoc);

            using (var meta = db.GetDocument(newdoc.Id + "_meta"))
            using (var metaDoc = meta?.ToMutable())
            if (metaDoc != null)
            {
                foreach (var col in doc.ModifiedKeys)
                {
                    if (col == "_t")
                        metaDoc.SetLong("_tt", mtime);
                    else if (col != "id")
                        metaDoc.SetLong(col, mtime);
                }

                metaDoc.SetLong("_mtime", mtime);
                db.Save(metaDoc);
            }
        }

        /// <summary>
        /// Writes "id", "_t" and "_mtime" into the caller's dictionary before saving. With
        /// updateMTime false, an "_mtime" already in data is kept. A null id lets Couchbase Lite
        /// generate one.
        /// </summary>
        public static string ApAdd(this Database db, string type, IDictionary<string, object> data, bool updateMTime = true, string id = null)
        {
            using (var newdoc = new MutableDocument(id))
            {
                id = newdoc.Id;
                var mtime = DateTime.UtcNow.UtcTimestamp();
                if (!updateMTime && data.ContainsKey("_mtime"))
                    mtime = (long)data["_mtime"];
                data["id"] = id;
                data["_t"] = type;
                data["_mtime"] = mtime;

                newdoc.SetData(data);
                db.Save(newdoc);

                // Every key of data, including id, _t and _mtime, gets the same timestamp, and the
                // fixed fields are then overwritten. Example: data {title} yields meta {title: t,
                // id: "<id>_meta", _t: "P", _mtime: t, _tt: t}.
                using (var metaDoc = new MutableDocument(id + "_meta"))
                {
                    foreach (var kvp in data)
                    {
                        metaDoc.SetValue(kvp.Key, mtime);
                    }
                    metaDoc.SetValue("id", id + "_meta");
                    metaDoc.SetValue("_t", "P");
                    metaDoc.SetValue("_mtime", mtime);
                    metaDoc.SetValue("_tt", mtime);
                    db.Save(metaDoc);
                }

                return id;
            }
        }

        /// <summary>
        /// Skips ids that are not strings. An id with no document reaches ApDelete as null and is
        /// ignored.
        /// </summary>
        public static void ApDelete(this Database db, IEnumerable<object> ids)
        {
            foreach (var a in ids)
            {
                if (a is string id)
                    using (var d = db.GetDocument(id))
                        ApDelete(db, d);
            }
        }

        /// <summary>
        /// Replaces the whole body with type "D_" and "_mtime"; an mtime of -1 means now. The meta
        /// document, if any, is reduced to type "P" with the same "_mtime".
        /// </summary>
        public static void ApDelete(this Database db, Document d, long mtime = -1)
        {
            if(d == null)
                return;

            if (mtime == -1)
                mtime = DateTime.UtcNow.UtcTimestamp();

            var newdoc = d.ToMutable();
            newdoc.SetData(new Dictionary<string, object>
            {
                {"_t", "D_"},
                {"_mtime", mtime}
            });
            db.Save(newdoc);
            newdoc.Dispose();

            using (var meta = db.GetDocument(newdoc.Id + "_meta"))
            using (var metaDoc = meta?.ToMutable())
            if (metaDoc != null)
            {
                metaDoc.SetData(new Dictionary<string, object>
                {
                    {"_t", "P"},
                    { "_mtime", mtime }
                });

                db.Save(metaDoc);
            }
        }

        /// <summary>
        /// Removes only the first element equal to the given one. The break is needed because the
        /// array changes during enumeration.
        /// </summary>
        public static void Remove<T>(this MutableArrayObject array, T element) where T : class
        {
            var i = 0;
            foreach (var o in array)
            {
                if (element.Equals(o as T))
                {
                    array.RemoveAt(i);
                    break;
                }
                ++i;
            }
        }

        /// <summary>
        /// Builds string expressions for IN lists, like the id lists used by AdvanceQuery.
        /// </summary>
        public static IExpression[] ToStringExpressions(this List<object> strings)
        {
            var a = new IExpression[strings.Count];
            for (var i = 0; i < strings.Count; i++)
            {
                a[i] = Expression.String(strings[i] as string);
            }

            return a;
        }

        public static IExpression[] ToExpressions(this List<string> strings)
        {
            var a = new IExpression[strings.Count];
            for (var i = 0; i < strings.Count; i++)
            {
                a[i] = Expression.String(strings[i]);
            }

            return a;
        }
    }
}
