// Stand-in for Couchbase.Lite.Query's builder, result sets and live queries (see Query.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Couchbase.Lite.Query
{
    public interface ISelectResult
    {
    }

    public interface IDataSource
    {
    }

    public interface IQuery : IDisposable
    {
        IResultSet Execute();

        ListenerToken AddChangeListener(EventHandler<QueryChangedEventArgs> handler);

        void RemoveChangeListener(ListenerToken token);
    }

    public interface ISelect
    {
        IFrom From(IDataSource dataSource);
    }

    public interface IFrom : IQuery
    {
        IWhere Where(IExpression expression);
    }

    public interface IWhere : IQuery
    {
    }

    public interface IResultSet : IEnumerable<Result>
    {
    }

    public sealed class QueryChangedEventArgs : EventArgs
    {
        internal QueryChangedEventArgs(IResultSet results)
        {
            Results = results;
        }

        public IResultSet Results { get; }
    }

    /// <summary>
    /// One row: the selected columns by name and by position.
    /// </summary>
    public sealed class Result : DictionaryObject
    {
        private readonly List<object> _columns;

        internal Result(List<string> names, List<object> columns) : base(new Dictionary<string, object>())
        {
            _columns = columns;
            for (var i = 0; i < names.Count; i++)
            {
                if (!(columns[i] is Missing)) Body[names[i]] = columns[i];
            }
        }

        public string GetString(int index) => Column(index) as string;

        public int GetInt(int index) => (int)Values.ToLong(Column(index));

        private object Column(int index) => index < _columns.Count ? _columns[index] : null;
    }

    public sealed class SelectResult : ISelectResult
    {
        private SelectResult(string name, IExpression expression)
        {
            Name = name;
            Value = expression;
        }

        internal string Name { get; }

        internal IExpression Value { get; }

        public static ISelectResult Property(string name) => new SelectResult(name, Query.Expression.Property(name));

        public static ISelectResult Expression(IExpression expression) => new SelectResult(null, expression);

        /// <summary>
        /// The whole document, under the database's name.
        /// </summary>
        public static ISelectResult All() => new SelectResult(null, null);
    }

    public static class DataSource
    {
        public static IDataSource Database(Database database) => new DatabaseSource(database);

        internal sealed class DatabaseSource : IDataSource
        {
            internal DatabaseSource(Database database)
            {
                Db = database;
            }

            internal Database Db { get; }
        }
    }

    public static class QueryBuilder
    {
        public static ISelect Select(params ISelectResult[] results) => new BuiltQuery(results, false);

        public static ISelect SelectDistinct(params ISelectResult[] results) => new BuiltQuery(results, true);
    }

    internal sealed class ResultSet : IResultSet
    {
        private readonly List<Result> _rows;

        internal ResultSet(List<Result> rows)
        {
            _rows = rows;
        }

        public IEnumerator<Result> GetEnumerator() => _rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class BuiltQuery : ISelect, IFrom, IWhere
    {
        private readonly SelectResult[] _select;
        private readonly bool _distinct;
        private Database _db;
        private IExpression _where;
        private LiveQuery _live;

        internal BuiltQuery(ISelectResult[] select, bool distinct)
        {
            _select = select.Cast<SelectResult>().ToArray();
            _distinct = distinct;
        }

        public IFrom From(IDataSource dataSource)
        {
            _db = ((DataSource.DatabaseSource)dataSource).Db;
            return this;
        }

        public IWhere Where(IExpression expression)
        {
            _where = expression;
            return this;
        }

        public IResultSet Execute()
        {
            var rows = _db.Snapshot()
                .Select(d => new Row { Id = d.Key, Body = d.Value })
                .Where(r => _where == null || Expr.Eval(_where, r) is bool b && b)
                .ToList();
            var names = new List<string>();
            for (var i = 0; i < _select.Length; i++)
            {
                names.Add(_select[i].Value == null ? _db.Name : _select[i].Name ?? "$" + (i + 1));
            }

            var results = new List<Result>();
            if (_select.Any(s => s.Value is Expr e && e.IsAggregate))
            {
                results.Add(new Result(names, _select.Select(s => Column(s, rows.FirstOrDefault(), rows)).ToList()));
            }
            else
            {
                var seen = new HashSet<string>();
                foreach (var row in rows)
                {
                    var columns = _select.Select(s => Column(s, row, rows)).ToList();
                    if (_distinct && !seen.Add(JsonConvert.SerializeObject(columns.Select(c => c is Missing ? null : c))))
                        continue;
                    results.Add(new Result(names, columns));
                }
            }
            return new ResultSet(results);
        }

        private static object Column(SelectResult s, Row row, List<Row> rows)
        {
            if (s.Value is CountExpr count)
                return (long)rows.Count(r => !(Expr.Eval(count.Counted, r) is Missing) && Expr.Eval(count.Counted, r) != null);
            if (row == null) return null;
            if (s.Value == null) return Values.Copy(row.Body);
            var v = Expr.Eval(s.Value, row);
            return v is Missing ? v : Values.Normalize(v);
        }

        public ListenerToken AddChangeListener(EventHandler<QueryChangedEventArgs> handler)
        {
            if (_live == null)
            {
                _live = new LiveQuery(this);
                _db.AddLiveQuery(_live);
            }
            return _live.Add(handler);
        }

        public void RemoveChangeListener(ListenerToken token)
        {
            if (_live != null && _live.Remove(token))
            {
                _db.RemoveLiveQuery(_live);
                _live = null;
            }
        }

        public void Dispose()
        {
            if (_live != null)
            {
                _db.RemoveLiveQuery(_live);
                _live = null;
            }
        }
    }

    /// <summary>
    /// Remembers the last results and tells the listeners when a save changed them.
    /// </summary>
    internal sealed class LiveQuery
    {
        private readonly BuiltQuery _query;
        private readonly List<ListenerToken> _tokens = new List<ListenerToken>();
        private string _last;

        /// <summary>
        /// Records the current results without telling anyone, so a listener hears only of later
        /// changes; Couchbase Lite instead delivers the current results to a newly added listener
        /// first.
        /// </summary>
        internal LiveQuery(BuiltQuery query)
        {
            _query = query;
            _last = Fingerprint(query.Execute());
        }

        private static string Fingerprint(IResultSet results) => JsonConvert.SerializeObject(results.Select(r => r.Body));

        internal ListenerToken Add(EventHandler<QueryChangedEventArgs> handler)
        {
            var token = new ListenerToken(handler);
            lock (_tokens) _tokens.Add(token);
            return token;
        }

        /// <summary>
        /// Returns true when no listener is left.
        /// </summary>
        internal bool Remove(ListenerToken token)
        {
            lock (_tokens)
            {
                _tokens.Remove(token);
                return _tokens.Count == 0;
            }
        }

        internal void Refresh()
        {
            var results = _query.Execute();
            var print = Fingerprint(results);
            if (print == _last) return;
            _last = print;
            List<ListenerToken> tokens;
            lock (_tokens) tokens = _tokens.ToList();
            foreach (var t in tokens)
            {
                t.Handler(_query, new QueryChangedEventArgs(results));
            }
        }
    }
}
