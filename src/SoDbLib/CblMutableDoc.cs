/*
 * Wraps a Couchbase Lite MutableDocument and records in ModifiedKeys every key a caller sets or
 * removes through it, so IsValueChanged can later tell which fields this wrapper touched. Each
 * setter first adds the key to ModifiedKeys, then forwards to the matching MutableDocument call
 * and returns this so calls can be chained. The array helpers read the current array, build a new
 * list and store it through SetArray, which marks the key. Reads such as GetString, Keys, Contains
 * and GetArrayCount go straight to the document and mark nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Couchbase.Lite;

namespace SoDbLib
{
    internal sealed class CblMutableDoc
    {
        internal MutableDocument Entity { get; }
        internal CblMutableDoc(MutableDocument entity)
        {
            Entity = entity;
            // Wrapping an existing document starts with nothing marked, so only later edits count
            // as changes.
            ModifiedKeys = new HashSet<string>();
        }
        internal CblMutableDoc(IDictionary<string, object> data)
        {
            Entity = new MutableDocument(data);
            // A document built from data counts every supplied key as changed.
            ModifiedKeys = new HashSet<string>(data.Keys);
        }
        internal HashSet<string> ModifiedKeys { get; }
        internal CblMutableDoc(string id, IDictionary<string, object> data)
        {
            Entity = new MutableDocument(id, data);
            ModifiedKeys = new HashSet<string>(data.Keys);
        }
        internal CblMutableDoc Remove(string key)
        {
            // Removed keys are marked too, so IsValueChanged reports true for a deleted field.
            ModifiedKeys.Add(key);
            Entity.Remove(key);
            return this;
        }
        internal CblMutableDoc SetValue(string key, object value)
        {
            ModifiedKeys.Add(key);
            Entity.SetValue(key, value);
            return this;
        }
        internal CblMutableDoc SetData(IDictionary<string, object> dictionary)
        {
            // SetData replaces the whole content, so the incoming keys and the keys present before
            // are both marked, and a key dropped by the replacement is reported as changed.
            // Example: old keys {a,b} and new keys {b,c} mark a, b and c.
            ModifiedKeys.UnionWith(dictionary.Keys);
            ModifiedKeys.UnionWith(Entity.Keys);
            Entity.SetData(dictionary);
            return this;
        }
        internal CblMutableDoc SetString(string key, string value)
        {
            ModifiedKeys.Add(key);
            Entity.SetString(key, value);
            return this;
        }
        internal CblMutableDoc SetInt(string key, int value)
        {
            ModifiedKeys.Add(key);
            Entity.SetInt(key, value);
            return this;
        }
        internal CblMutableDoc SetLong(string key, long value)
        {
            ModifiedKeys.Add(key);
            Entity.SetLong(key, value);
            return this;
        }
        internal CblMutableDoc SetFloat(string key, float value)
        {
            ModifiedKeys.Add(key);
            Entity.SetFloat(key, value);
            return this;
        }
        internal CblMutableDoc SetDouble(string key, double value)
        {
            ModifiedKeys.Add(key);
            Entity.SetDouble(key, value);
            return this;
        }
        internal CblMutableDoc SetBoolean(string key, bool value)
        {
            ModifiedKeys.Add(key);
            Entity.SetBoolean(key, value);
            return this;
        }
        internal CblMutableDoc SetBlob(string key, Blob value)
        {
            ModifiedKeys.Add(key);
            Entity.SetBlob(key, value);
            return this;
        }
        internal CblMutableDoc SetDate(string key, DateTimeOffset value)
        {
            ModifiedKeys.Add(key);
            Entity.SetDate(key, value);
            return this;
        }
        internal CblMutableDoc SetArray(string key, ArrayObject value)
        {
            ModifiedKeys.Add(key);
            Entity.SetArray(key, value);
            return this;
        }
        internal CblMutableDoc SetArray(string key, IList data)
        {
            // Goes through the ArrayObject overload, which marks the key.
            SetArray(key, new MutableArrayObject(data));
            return this;
        }
        internal CblMutableDoc SetDictionary(string key, DictionaryObject value)
        {
            ModifiedKeys.Add(key);
            Entity.SetDictionary(key, value);
            return this;
        }
        internal void AppendArray(string key, IEnumerable<object> data)
        {
            var arr = Entity.GetArray(key);
            // Distinct runs over the merged list, so duplicates already stored also collapse:
            // [1,1,2] appended with [2,3] becomes [1,2,3]. When the key holds no array, data is
            // stored as given and keeps its duplicates.
            SetArray(key, arr == null
                ? new MutableArrayObject(data.ToList())
                : new MutableArrayObject(arr.ToList().Concat(data).Distinct().ToList()));
        }
        internal bool SubtractArray(string key, IEnumerable<object> data)
        {
            var arr = Entity.GetArray(key);
            // Nothing is written or marked when the key holds no array.
            if (arr == null) return false;
            // Except yields distinct elements, so remaining duplicates also collapse: [1,1,2,3]
            // minus [3] gives [1,2].
            SetArray(key, new MutableArrayObject(arr.ToList().Except(data).ToList()));
            return true;
        }
        /// <summary>
        /// Removes every element equal to data; null elements are compared too.
        /// </summary>
        internal bool RemoveArray(string key, object data)
        {
            var arr = Entity.GetArray(key);
            if (arr == null) return false;
            // Unlike SubtractArray, kept elements keep their order and duplicates: [1,2,1,3]
            // without 1 gives [2,3], and [2,2,1] without 1 gives [2,2].
            SetArray(key, new MutableArrayObject(arr.Where(a => !Equals(a, data)).ToList()));
            return true;
        }
        internal int GetArrayCount(string key)
        {
            // A missing key counts as an empty array.
            return Entity.GetArray(key)?.Count ?? 0;
        }
        internal string GetString(string key)
        {
            return Entity.GetString(key);
        }
        internal bool IsValueChanged(string key)
        {
            // True for any key supplied at construction or set or removed through this wrapper,
            // even if the stored value ended up the same.
            return ModifiedKeys.Contains(key);
        }
        internal ICollection<string> Keys => Entity.Keys;
        internal bool Contains(string key)
        {
            return Entity.Contains(key);
        }
    }
}
