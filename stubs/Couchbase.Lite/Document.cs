// Stand-in for Couchbase.Lite documents, dictionaries and arrays. Values are kept as string, long,
// double, bool, null, List<object> and Dictionary<string, object>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Couchbase.Lite
{
    internal static class Values
    {
        internal static object Normalize(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case JValue jv:
                    return Normalize(jv.Value);
                case JObject jo:
                    return jo.Properties().ToDictionary(p => p.Name, p => Normalize(p.Value));
                case JArray ja:
                    return ja.Select(t => (object)t).Select(Normalize).ToList();
                case string s:
                    return s;
                case bool b:
                    return b;
                case int _:
                case long _:
                case short _:
                case byte _:
                case uint _:
                    return Convert.ToInt64(value);
                case float _:
                case double _:
                case decimal _:
                    return Convert.ToDouble(value);
                case DateTimeOffset d:
                    return d.ToString("o", CultureInfo.InvariantCulture);
                case DateTime d:
                    return d.ToString("o", CultureInfo.InvariantCulture);
                case ArrayObject a:
                    return a.Items.Select(Normalize).ToList();
                case DictionaryObject d:
                    return d.Body.ToDictionary(p => p.Key, p => Normalize(p.Value));
                case IDictionary<string, object> d:
                    return d.ToDictionary(p => p.Key, p => Normalize(p.Value));
                case IEnumerable e:
                    return e.Cast<object>().Select(Normalize).ToList();
            }
            return value.ToString();
        }

        internal static Dictionary<string, object> Copy(Dictionary<string, object> body)
        {
            return (Dictionary<string, object>)Normalize(body);
        }

        /// <summary>
        /// Arrays and dictionaries come back wrapped, as the library hands them out.
        /// </summary>
        internal static object Wrap(object value)
        {
            switch (value)
            {
                case List<object> l:
                    return new ArrayObject(l);
                case Dictionary<string, object> d:
                    return new DictionaryObject(d);
            }
            return value;
        }

        internal static long ToLong(object value)
        {
            switch (value)
            {
                case long l:
                    return l;
                case double d:
                    return (long)d;
                case bool b:
                    return b ? 1 : 0;
            }
            return 0;
        }

        internal static double ToDouble(object value)
        {
            return value is double d ? d : ToLong(value);
        }
    }

    /// <summary>
    /// A read-only fragment of an array.
    /// </summary>
    public sealed class Fragment
    {
        internal Fragment(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public string String => Value as string;
    }

    public sealed class Blob
    {
    }

    public interface IDictionaryObject
    {
        ICollection<string> Keys { get; }

        bool Contains(string key);

        string GetString(string key);

        int GetInt(string key);

        long GetLong(string key);

        ArrayObject GetArray(string key);

        DictionaryObject GetDictionary(string key);

        Dictionary<string, object> ToDictionary();
    }

    public class DictionaryObject : IDictionaryObject
    {
        internal Dictionary<string, object> Body;

        internal DictionaryObject(Dictionary<string, object> body)
        {
            Body = body ?? new Dictionary<string, object>();
        }

        public ICollection<string> Keys => Body.Keys.ToList();

        public bool Contains(string key) => Body.ContainsKey(key);

        public string GetString(string key) => Raw(key) as string;

        public int GetInt(string key) => (int)Values.ToLong(Raw(key));

        public long GetLong(string key) => Values.ToLong(Raw(key));

        public ArrayObject GetArray(string key) => Raw(key) is List<object> l ? new ArrayObject(l) : null;

        public DictionaryObject GetDictionary(string key) => Raw(key) is Dictionary<string, object> d ? new DictionaryObject(d) : null;

        public Dictionary<string, object> ToDictionary() => Values.Copy(Body);

        private object Raw(string key) => key != null && Body.TryGetValue(key, out var v) ? v : null;
    }

    public class Document : DictionaryObject, IDisposable
    {
        internal Document(string id, Dictionary<string, object> body) : base(body)
        {
            Id = id;
        }

        public string Id { get; }

        public MutableDocument ToMutable() => new MutableDocument(Id, Values.Copy(Body));

        /// <summary>
        /// This Dispose does nothing, unlike Couchbase.Lite, where disposing a document releases
        /// its native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class MutableDocument : Document
    {
        public MutableDocument(string id) : base(id ?? Guid.NewGuid().ToString("N"), new Dictionary<string, object>())
        {
        }

        public MutableDocument(IDictionary<string, object> data) : this(null, data)
        {
        }

        public MutableDocument(string id, IDictionary<string, object> data) : this(id)
        {
            SetData(data);
        }

        public MutableDocument SetData(IDictionary<string, object> data)
        {
            Body = (Dictionary<string, object>)Values.Normalize(data ?? new Dictionary<string, object>());
            return this;
        }

        public MutableDocument SetValue(string key, object value)
        {
            Body[key] = Values.Normalize(value);
            return this;
        }

        public MutableDocument SetString(string key, string value) => SetValue(key, value);

        public MutableDocument SetInt(string key, int value) => SetValue(key, value);

        public MutableDocument SetLong(string key, long value) => SetValue(key, value);

        public MutableDocument SetFloat(string key, float value) => SetValue(key, value);

        public MutableDocument SetDouble(string key, double value) => SetValue(key, value);

        public MutableDocument SetBoolean(string key, bool value) => SetValue(key, value);

        public MutableDocument SetDate(string key, DateTimeOffset value) => SetValue(key, value);

        public MutableDocument SetArray(string key, ArrayObject value) => SetValue(key, value);

        public MutableDocument SetDictionary(string key, DictionaryObject value) => SetValue(key, value);

        /// <summary>
        /// Blob has no content in this stub, and Normalize stores it as its type name string,
        /// unlike Couchbase.Lite, which saves the blob's content with the document.
        /// </summary>
        public MutableDocument SetBlob(string key, Blob value) => SetValue(key, value);

        public MutableDocument Remove(string key)
        {
            Body.Remove(key);
            return this;
        }
    }

    public class ArrayObject : IEnumerable<object>
    {
        internal readonly List<object> Items;

        internal ArrayObject(List<object> items)
        {
            Items = items;
        }

        public int Count => Items.Count;

        public Fragment this[int index] => new Fragment(Values.Wrap(Items[index]));

        public List<object> ToList() => Items.Select(Values.Wrap).ToList();

        public IEnumerator<object> GetEnumerator() => ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class MutableArrayObject : ArrayObject
    {
        public MutableArrayObject(IList data) : base((List<object>)Values.Normalize(data ?? new List<object>()))
        {
        }

        public MutableArrayObject RemoveAt(int index)
        {
            Items.RemoveAt(index);
            return this;
        }
    }
}
