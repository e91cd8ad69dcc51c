/*
 * Turns JSON rule trees into Couchbase Lite queries that select the ids of documents whose type is
 * "I", and keeps the results of smart groups current. Each group gets a LiveQuery registered under
 * its group id. Note and attachment rules become subqueries over "N" or "AST" documents whose item
 * ids feed an IN list; these are cached by property, op and value and shared between groups. A
 * subquery change marks each dependent group, the marks are batched for 50 ms, and then each
 * marked group rebuilds its whole query and reports the new ids to SoDb. The lock on _liveQueries
 * guards both maps.
 */
using Couchbase.Lite;
using Couchbase.Lite.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Couchbase.Lite.Query.QueryBuilder;
using static SoDbLib.SoUtil;

namespace SoDbLib
{
    internal sealed class AdvanceQuery : IDisposable
    {
        /// <summary>
        /// Cached result of one notes or attachments subquery, with its listener and the set of
        /// group ids that use it. RemoveLiveQuery disposes it once that set is empty.
        /// </summary>
        private class SubQuery
        {
            /// <summary>
            /// Item ids as string expressions, ready for an IN list. The query listener replaces
            /// them on each change.
            /// </summary>
            internal IExpression[] CurrentResult;
            internal Couchbase.Lite.Query.IQuery Query;
            internal ListenerToken LToken;
            internal readonly HashSet<string> DependBy = new HashSet<string>();

            /// <summary>
            /// A second call does nothing, because Query is set to null after disposal.
            /// </summary>
            internal void TryDispose()
            {
                if (Query != null)
                {
                    Query.RemoveChangeListener(LToken);
                    Query.Dispose();
                    Query = null;
                }
            }
        }

        /// <summary>
        /// Query state for one rule. With a group id it stays registered and listening; with a null
        /// id it is built once for a single lookup.
        /// </summary>
        private class LiveQuery
        {
            private Couchbase.Lite.Query.IQuery Query { get; set; }
            private ListenerToken _lToken;
            private readonly JObject _rule;
            private readonly string _groupId;
            private readonly AdvanceQuery _advQuery;

            /// <summary>
            /// Item ids from the last execution of the main query.
            /// </summary>
            internal string[] CurrentResult { get; private set; }
            /// <summary>
            /// Ids of the subqueries this group registered itself in, used to release them when the
            /// group is removed.
            /// </summary>
            internal HashSet<string> Dependencies { get; } = new HashSet<string>();

            internal LiveQuery(string groupId, string rule, AdvanceQuery advQuery, bool notifyWeb)
            {
                /* 
                 * Rule:
                 *  "cond": op, // all or any
                 *  "ruleset": [
                           { 
                               "name": property,
                               "op": "opMatch",
                               "value": val
                           },
                           { ... },
                           { ... },
                  * ]
                 *  if ruleset contains ruleset property then it's a group, otherwise rule
                 *
                 *  op:
                        "opStrIsEmpty",
                        "opStrIsEmptyNot",
                        "opStrIs",
                        "opStrIsNot",
                        "opStrContains",
                        "opStrContainsNot",
                        "opStrStarts",
                        "opStrStartsNot",
                        "opStrEnds",
                        "opStrEndsNot",

                        "opDateToday",
                        "opDateBefore",
                        "opDateAfter"

                        "opBoolYes",
                        "opBoolNo",

                        "opNumGreater",
                        "opNumLess",
                        "opNumIs",
                        "opNumIsNot"

                        "opListIs",

                        "opArrEmpty",
                        "opArrEmptyNot",
                        "opArrCountIs",
                        "opArrCountGreater",
                        "opArrCountLess",
                        "opArrContains",
                        "opArrContainsNot",

                        "opNteEmpty",
                        "opNteEmptyNot",
                        "opNteCountIs",
                        "opNteCountGreater",
                        "opNteCountLess",
                        "opNteContainsAll",
                        "opNteContainsAllNot",
                        "opNteContainsOne",
                        "opNteContainsOneNot",
                        "opNteMatchAll",
                        "opNteMatchAllNot",
                        "opNteMatchOne",
                        "opNteMatchOneNot",
                        "opNteContainsOneStartsWith",
                        "opNteContainsOneStartsWithNot",
                        "opNteContainsOneEndsWith",
                        "opNteContainsOneEndsWithNot",

                        "opAstEmpty",
                        "opAstEmptyNot",
                        "opAstCountIs",
                        "opAstCountGreater",
                        "opAstCountLess",
                        "opAstContainsAll",
                        "opAstContainsAllNot",
                        "opAstContainsOne",
                        "opAstContainsOneNot",
                        "opAstMatchAll",
                        "opAstMatchAllNot",
                        "opAstMatchOne",
                        "opAstMatchOneNot",

                    subquery, each call will add entries to boolean expression. E.g.,:

                    "opNteContainsAll": 
                        SELECT x FROM x WHERE x.tt = "N" AND x.md LIKE "%xx%" 
                 */

                _rule = JsonConvert.DeserializeObject<JObject>(rule);
                _groupId = groupId;
                _advQuery = advQuery;
                Query = null;

                // Registration must come before UpdateQuery, because _subquery looks the group up
                // in _liveQueries to record its dependencies.
                if (groupId != null)
                    _advQuery._liveQueries[groupId] = this;

                UpdateQuery(notifyWeb);

                // A one-off lookup keeps no query alive; _subquery has already disposed its
                // subqueries.
                if (groupId == null)
                {
                    Query.Dispose();
                    Query = null;
                }
            }

            /// <summary>
            /// Rebuilds the query from scratch rather than re-running it, because subquery results
            /// are baked into the expression as literal id lists. A changed subquery result
            /// therefore needs a new query.
            /// </summary>
            internal void UpdateQuery(bool notifyWeb)
            {
                // Drops the old query and its listener, so that only one listener reports results
                // for the group.
                TryDispose();

                // type == "I"
                var typeExpr = DbDocKeyConst.ExpType.EqualTo(Couchbase.Lite.Query.Expression.String("I"));
                var groupExpr = _groupExpr(_rule);
                var expr = typeExpr.And(groupExpr);

                Query = Select(SelectResult.Property("id"))
                        .From(DataSource.Database(_advQuery.Db))
                        .Where(expr);
                CurrentResult = Query.Execute().Select(DbDocKeyConst.ConvertResultToId).ToArray();

                // Fires when item documents change. Changes to notes or attachments arrive through
                // the subquery listeners, which rebuild the whole query and give it a new listener.
                if (_groupId != null)
                    _lToken = Query.AddChangeListener((sender, args) =>
                    {
                        _advQuery._document.OnDbSmartGroupUpdated(new SoDb.DbSmartGroupArgs(_groupId, args.Results.Select(DbDocKeyConst.ConvertResultToId).ToArray()));
                    });

                // QueryItems and UpdateLiveQuery pass false because they return the ids
                // themselves. Init and the batched rebuild pass true.
                if (notifyWeb)
                    _advQuery._document.OnDbSmartGroupUpdated(new SoDb.DbSmartGroupArgs(_groupId, CurrentResult));
            }

            internal void TryDispose()
            {
                if (Query != null)
                {
                    Query.RemoveChangeListener(_lToken);
                    Query.Dispose();
                    Query = null;
                }
            }

            /// <summary>
            /// Nested objects with their own "ruleset" recurse; other objects become single rules,
            /// and rules that yield null are dropped. A single remaining expression is returned as
            /// is, without reading "cond". Otherwise a "cond" of "ALL" joins them with AND and any
            /// other value with OR. If nothing remains, Aggregate throws InvalidOperationException.
            /// </summary>
            private IExpression _groupExpr(JObject groupObject)
            {
                var ret = groupObject["ruleset"].ToObject<JArray>().Select(ruleObject =>
                {
                    var obj = ruleObject.ToObject<JObject>();
                    return obj.ContainsKey("ruleset") ? _groupExpr(obj) : _ruleExpr(obj);
                }).Where(a => a != null).ToList();

                if (ret.Count == 1)
                    return ret.First();

                return groupObject["cond"].ToObject<string>() == "ALL" ? ret.Aggregate((a, b) => a.And(b)) : ret.Aggregate((a, b) => a.Or(b));
            }

            /// <summary>
            /// Picks the expression by op prefix and tests the item document's own property.
            /// Unrecognised ops return null, and _groupExpr leaves them out. A missing "value"
            /// becomes an empty string.
            /// </summary>
            private IExpression _ruleExpr(JObject ruleObject)
            {
                var name = ruleObject["name"].ToObject<string>();
                var prop = Couchbase.Lite.Query.Expression.Property(name);
                var op = ruleObject["op"].ToObject<string>();
                var val = ruleObject["value"]?.ToObject<string>() ?? "";

                if (op.StartsWith("opStr"))
                {
                    // Strips "opStr" so the rest can be matched. A trailing "Not" is handled at
                    // the end.
                    op = op.Substring(5);

                    Couchbase.Lite.Query.IExpression criteria;

                    // "EmptyNot" also starts with "Empty", and "IsNot" starts with "Is". Both get
                    // the positive test here and are negated at the return.
                    if (op.StartsWith("Empty"))
                        criteria = prop.Is(Couchbase.Lite.Query.Expression.String(""));
                    else
                    {
                        // Both the value and the property are lowercased, so matching ignores
                        // case.
                        val = val.ToLower();
                        if (op.StartsWith("Is"))
                            criteria = Couchbase.Lite.Query.Function.Lower(prop).Is(Couchbase.Lite.Query.Expression.String(val));
                        else
                        {
                            string pat;
                            if (op.StartsWith("Contain"))
                                pat = "%" + val + "%";
                            else if (op.StartsWith("Starts"))
                                pat = val + "%";
                            else if (op.StartsWith("Ends"))
                                pat = "%" + val;
                            else
                                return null;

                            criteria = Couchbase.Lite.Query.Function.Lower(prop).Like(Couchbase.Lite.Query.Expression.String(pat));
                        }
                    }

                    // The negated form also requires the property to exist, so items lacking it
                    // never match a "Not" op. Example: opStrStartsNot with "Ab" gives: prop
                    // present AND NOT lower(prop) LIKE "ab%".
                    return op.EndsWith("Not") ? prop.NotNullOrMissing().And(Couchbase.Lite.Query.Expression.Not(criteria)) : criteria;
                }

                if (op.StartsWith("opDate"))
                {
                    // Date rules compare the numeric property whose name has a trailing
                    // underscore, not the named property itself.
                    prop = Couchbase.Lite.Query.Expression.Property($"{name}_");

                    var dur = ParseDateString(val);
                    // opDateAfter is a strict greater-than. For opDateToday, subtracting 1 from
                    // the start makes a timestamp equal to midnight count, since timestamps are
                    // whole numbers.
                    if (op == "opDateAfter")
                        return prop.GreaterThan(Couchbase.Lite.Query.Expression.Long(dur));
                    // opDateToday ignores the value: from this midnight up to the next one.
                    if (op == "opDateToday")
                        return prop.GreaterThan(Couchbase.Lite.Query.Expression.Long(DateTime.Today.UtcTimestamp() - 1))
                            .And(prop.LessThan(Couchbase.Lite.Query.Expression.Long(DateTime.Today.AddDays(1).UtcTimestamp())));
                    // Any other date op becomes "less than".
                    return prop.LessThan(Couchbase.Lite.Query.Expression.Long(dur));
                }

                if (op.StartsWith("opBool"))
                {
                    // For "openat" the test is numeric: yes means a value above 0, and no means
                    // not above 0. Other properties are compared with boolean true. Any op other
                    // than opBoolYes counts as no.
                    return name != "openat" ? (op == "opBoolYes" ? prop.Is(Couchbase.Lite.Query.Expression.Boolean(true)) : prop.IsNot(Couchbase.Lite.Query.Expression.Boolean(true))) :
                      (op == "opBoolYes" ? prop.GreaterThan(Couchbase.Lite.Query.Expression.Int(0)) : Couchbase.Lite.Query.Expression.Not(prop.GreaterThan(Couchbase.Lite.Query.Expression.Int(0))));
                }

                if (op.StartsWith("opList"))
                {
                    // Exact, case-sensitive match on the raw value. Any op other than opListIs is
                    // treated as "is not".
                    return op == "opListIs" ? prop.Is(Couchbase.Lite.Query.Expression.String(val)) : prop.IsNot(Couchbase.Lite.Query.Expression.String(val));
                }

                if (op.StartsWith("opNum"))
                {
                    Couchbase.Lite.Query.IExpression num;
                    try
                    {
                        // "duration" values go through ParseDurationString to a double; other
                        // values must parse as Int32. Any exception, for example for "abc" or an
                        // empty value, falls back to 0.
                        num = name == "duration" ? Couchbase.Lite.Query.Expression.Double(ParseDurationString(val)) : Couchbase.Lite.Query.Expression.Int(Convert.ToInt32(val));
                    }
                    catch
                    {
                        num = Couchbase.Lite.Query.Expression.Int(0);
                    }

                    // Substring(5) removes "opNum". IsNot also requires the property to exist, and
                    // an unknown suffix returns null.
                    switch (op.Substring(5))
                    {
                        case "Greater":
                            return prop.GreaterThan(num);
                        case "Less":
                            return prop.LessThan(num);
                        case "IsNot":
                            return (prop.NotNullOrMissing()).And(prop.IsNot(num));
                        case "Is":
                            return prop.Is(num);
                    }

                    return null;
                }

                if (op.StartsWith("opArr"))
                {
                    // Matches when any array element equals the value, ignoring case.
                    // "ContainsNot" negates the whole ANY test.
                    if (op.StartsWith("opArrContain"))
                    {
                        val = val.ToLower();
                        var it = Couchbase.Lite.Query.ArrayExpression.Variable("a");
                        var expr = Couchbase.Lite.Query.ArrayExpression.Any(it).In(prop).Satisfies(Couchbase.Lite.Query.Function.Lower(it).Is(Couchbase.Lite.Query.Expression.String(val)));
                        if (op.EndsWith("Not"))
                            expr = Couchbase.Lite.Query.Expression.Not(expr);
                        return expr;
                    }

                    // A count that fails to parse stays 0, so opArrCountIs with "x" behaves like
                    // opArrEmpty.
                    var count = 0;
                    try
                    {
                        count = Convert.ToInt32(val);
                    }
                    catch { }

                    switch (op.Substring(5))
                    {
                        case "Empty":
                            return Couchbase.Lite.Query.ArrayFunction.Length(prop).Is(Couchbase.Lite.Query.Expression.Int(0));
                        case "EmptyNot":
                            return Couchbase.Lite.Query.ArrayFunction.Length(prop).IsNot(Couchbase.Lite.Query.Expression.Int(0));
                        case "CountIs":
                            return Couchbase.Lite.Query.ArrayFunction.Length(prop).Is(Couchbase.Lite.Query.Expression.Int(count));
                        case "CountGreater":
                            return Couchbase.Lite.Query.ArrayFunction.Length(prop).GreaterThan(Couchbase.Lite.Query.Expression.Int(count));
                        case "CountLess":
                            return Couchbase.Lite.Query.ArrayFunction.Length(prop).LessThan(Couchbase.Lite.Query.Expression.Int(count));
                    }

                    return null;
                }

                // subquery
                if (op.StartsWith("opNte") || op.StartsWith("opAst"))
                    return _subquery(name, op, val);

                return null;
            }
            
            /// <summary>
            /// Returns an "id IN (...)" test. The list comes from notes (property "notes") or
            /// attachments (any other property), which point to items through their "item" field.
            /// Results are cached in _subQueries under a key such as "notes_opNteCountGreater_2",
            /// so groups with the same rule share one listening query.
            /// </summary>
            private IExpression _subquery(string property, string op, string value)
            {
                var subQueryId = property + "_" + op + "_" + value;

                IExpression[] ids;

                // An item without notes or attachments counts 0. When 0 fits, the items that do not
                // fit are listed and the IN list is negated.
                var counted = op.Substring(5).StartsWith("Count");
                // A value that is not a number leaves count at 0.
                int.TryParse(value, out var count);
                // Greater and Less use strict comparisons; every other count op tests equality.
                Func<int, bool> fits = op.EndsWith("Greater") ? (Func<int, bool>)(n => n > count) : op.EndsWith("Less") ? (n => n < count) : (n => n == count);
                // Example: opNteCountLess with "2" has fits(0) true. ToIds then keeps the items
                // with 2 or more notes, and the final NOT selects everything else, including items
                // with no notes.
                var countsOut = counted && fits(0);
                // Groups the rows by item id, dropping empty ids. Only Count ops filter by group
                // size, which needs one row per note or attachment; that is why the query below
                // uses plain Select for them instead of SelectDistinct.
                IExpression[] ToIds(IEnumerable<Result> rows) => rows.Select(a => a.GetString(0)).Where(a => !string.IsNullOrEmpty(a))
                    .GroupBy(a => a).Where(g => !counted || fits(g.Count()) != countsOut).Select(g => Couchbase.Lite.Query.Expression.String(g.Key)).ToArray();

                // A cached entry is reused without being run again. A one-off lookup can also read
                // a group's cached list here.
                if (_advQuery._subQueries.ContainsKey(subQueryId))
                    ids = _advQuery._subQueries[subQueryId].CurrentResult;
                else
                {
                    IExpression criteria;
                    string sProp;
                    if (property == "notes")
                    {
                        criteria = DbDocKeyConst.ExpType.EqualTo(Couchbase.Lite.Query.Expression.String("N"));
                        sProp = "md";
                    }
                    else
                    {
                        criteria = DbDocKeyConst.ExpType.EqualTo(Couchbase.Lite.Query.Expression.String("AST"));
                        sProp = "pathname";
                    }

                    // Ops named Count, Empty or Match add no text filter, so they select every
                    // item that has any note or attachment; Count ops then keep the items whose
                    // number of them fits.
                    op = op.Substring(5);

                    // "ContainsOneStartsWith" and "ContainsOneEndsWith" contain "With", so they
                    // skip the contains filter and reach the suffix or prefix branch. EndsWith is
                    // checked first.
                    if (op.StartsWith("Contain") && !op.Contains("With"))
                        criteria = criteria.And(Couchbase.Lite.Query.Function.Lower(Couchbase.Lite.Query.Expression.Property(sProp)).Like(Couchbase.Lite.Query.Expression.String("%" + value.ToLower() + "%")));
                    else if (op.Contains("EndsWith"))
                        criteria = criteria.And(Couchbase.Lite.Query.Function.Lower(Couchbase.Lite.Query.Expression.Property(sProp)).Like(Couchbase.Lite.Query.Expression.String("%" + value.ToLower())));
                    else if (op.Contains("StartsWith"))
                        criteria = criteria.And(Couchbase.Lite.Query.Function.Lower(Couchbase.Lite.Query.Expression.Property(sProp)).Like(Couchbase.Lite.Query.Expression.String(value.ToLower() + "%")));

                    var q = (counted ? Select(SelectResult.Property("item")) : SelectDistinct(SelectResult.Property("item")))
                                    .From(DataSource.Database(_advQuery.Db))
                                    .Where(criteria);
                    
                    ids = ToIds(q.Execute());

                    // Only group queries keep the subquery alive. A one-off lookup disposes it
                    // once the ids are read.
                    if (_groupId != null)
                    {
                        // The listener takes the _liveQueries lock, so its update cannot
                        // interleave with group creation or removal. _markLiveQueryChanged takes
                        // the same lock again on this thread, which Monitor allows.
                        var qToken = q.AddChangeListener((sender, args) =>
                        {
                            lock (_advQuery._liveQueries)
                            {
                                // Gone when its last group was removed meanwhile.
                                if (!_advQuery._subQueries.TryGetValue(subQueryId, out var subQuery)) return;
                                // Recomputes the ids with the same counting filter as the first
                                // run.
                                subQuery.CurrentResult = ToIds(args.Results);

                                foreach (var liveQuery in subQuery.DependBy)
                                {
                                    _advQuery._markLiveQueryChanged(liveQuery);
                                }
                            }
                        });
                        // The cache entry starts with the ids just computed.
                        _advQuery._subQueries.Add(subQueryId, new SubQuery { CurrentResult = ids, Query = q, LToken = qToken });
                    }
                    else
                        q.Dispose();
                }

                // Records the link in both directions: the subquery learns which groups to mark,
                // and the group learns which subqueries to release.
                if (_groupId != null)
                {
                    _advQuery._subQueries[subQueryId].DependBy.Add(_groupId);
                    _advQuery._liveQueries[_groupId].Dependencies.Add(subQueryId);
                }

                // The "Not" and "Empty" checks give the same answer on the stripped op and on the
                // full op of the cache path, because neither prefix contains those words. Example:
                // opNteEmptyNot has both, so the list of items with notes is used as is, while
                // opNteEmpty negates it.
                var qExpr = Couchbase.Lite.Query.Expression.Property("id").In(ids);
                // "...Not" ops wrap the IN list in NOT. "Empty" ops, and the counts that an item
                // without any fits, list the items to leave out.
                return op.Contains("Not") != (op.Contains("Empty") || countsOut) ? Couchbase.Lite.Query.Expression.Not(qExpr) : qExpr;
            }
        }

        /// <summary>
        /// Owner that supplies the database and receives smart group updates.
        /// </summary>
        private readonly SoDb _document;
        private Database Db => _document.Db;

        /// <summary>
        /// Shared subqueries, keyed by property_op_value.
        /// </summary>
        private readonly Dictionary<string, SubQuery> _subQueries = new Dictionary<string, SubQuery>();
        /// <summary>
        /// Registered group queries by group id. Also the lock object that guards both maps.
        /// </summary>
        private readonly Dictionary<string, LiveQuery> _liveQueries = new Dictionary<string, LiveQuery>();
        /// <summary>
        /// Groups waiting for the batched rebuild. Guarded by its own lock.
        /// </summary>
        private readonly HashSet<string> _affectedLiveQueries = new HashSet<string>();

        internal AdvanceQuery(SoDb d)
        {
            _document = d;
        }

        /// <summary>
        /// Loads each "G" document that has a non-empty rule, synchronously. It then builds their
        /// live queries on a worker thread, each under the lock and each reporting its first
        /// result. A failing rule is logged, and the remaining groups still load.
        /// </summary>
        internal void Init()
        {
            var smartGroups = new List<Tuple<string, string>>();
            using (var q = Select(SelectResult.Property("id"), SelectResult.Property("rule"))
                                .From(DataSource.Database(Db))
                                .Where(DbDocKeyConst.ExpType.EqualTo(Couchbase.Lite.Query.Expression.String("G"))))
            {
                foreach (var a in q.Execute())
                {
                    var rule = a.GetString(1);
                    if (!string.IsNullOrEmpty(rule))
                        smartGroups.Add(new Tuple<string, string>(a.GetString(0), rule));
                }
            }

            Task.Run(() =>
            {
                foreach (var a in smartGroups)
                {
                    try
                    {
                        lock (_liveQueries)
                        {
                            new LiveQuery(a.Item1, a.Item2, this, true);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Create LiveQuery error");
                    }
                }
            });
        }

        /// <summary>
        /// Evaluates a rule once, without registering or listening. The group id is null, so no
        /// subquery is cached.
        /// </summary>
        internal string[] QueryItems(string rule)
        {
            lock (_liveQueries)
            {
                var q = new LiveQuery(null, rule, this, false);
                return q.CurrentResult;
            }
        }

        /// <summary>
        /// Removes the old group first, so subqueries no other group uses are disposed and the new
        /// rule's links are recorded afresh. Returns the ids instead of reporting them.
        /// </summary>
        internal string[] UpdateLiveQuery(string groupId, string rule)
        {
            lock (_liveQueries)
            {
                RemoveLiveQuery(groupId);
                var lq = new LiveQuery(groupId, rule, this, false);
                return lq.CurrentResult;
            }
        }

        /// <summary>
        /// Does nothing for an unknown group. Otherwise disposes the group's query, then each
        /// shared subquery whose last dependent was this group.
        /// </summary>
        internal void RemoveLiveQuery(string groupId)
        {
            lock (_liveQueries)
            {
                if (!_liveQueries.ContainsKey(groupId))
                    return;

                var lq = _liveQueries[groupId];
                lq.TryDispose();
                _liveQueries.Remove(groupId);

                foreach (var dep in lq.Dependencies)
                {
                    if (_subQueries.ContainsKey(dep))
                    {
                        var subQuery = _subQueries[dep];
                        subQuery.DependBy.Remove(groupId);
                        if (subQuery.DependBy.Count == 0)
                        {
                            _subQueries.Remove(dep);
                            subQuery.TryDispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from subquery listeners. Marks a group for a rebuild after 50 ms; marks that
        /// arrive before the timer fires join the same batch.
        /// </summary>
        private void _markLiveQueryChanged(string groupId)
        {
            lock (_liveQueries)
            {
                if (!_liveQueries.ContainsKey(groupId))
                    return;
            }

            lock (_affectedLiveQueries)
            {
                _affectedLiveQueries.Add(groupId);
                // A timer is scheduled only when this add leaves exactly one group in the set.
                // Otherwise a pending timer picks the group up.
                if (_affectedLiveQueries.Count != 1)
                    return;

                // 50ms interval for merging events, otherwise too many updates if changes too frequently
                SetTimeout(() =>
                {
                    HashSet<string> groups;
                    // Copies and clears the set under its lock, so marks arriving during the
                    // rebuild start a new batch. The set lock is released before _liveQueries is
                    // taken, so the two locks are never nested in the opposite order from
                    // _markLiveQueryChanged.
                    lock (_affectedLiveQueries)
                    {
                        groups = new HashSet<string>(_affectedLiveQueries);
                        _affectedLiveQueries.Clear();
                    }

                    lock (_liveQueries)
                    {
                        // A group removed since it was marked has nothing left to rebuild.
                        foreach (var g in groups)
                            if (_liveQueries.TryGetValue(g, out var lq))
                                lq.UpdateQuery(true);
                    }
                }, 50);
            }
        }

        /// <summary>
        /// Disposes every group query and subquery with their listeners, then empties both maps,
        /// all under the lock.
        /// </summary>
        public void Dispose()
        {
            lock (_liveQueries)
            {
                foreach (var a in _liveQueries)
                {
                    a.Value.TryDispose();
                }

                _liveQueries.Clear();

                foreach (var a in _subQueries)
                {
                    a.Value.TryDispose();
                }

                _subQueries.Clear();
            }
        }
    }
}
