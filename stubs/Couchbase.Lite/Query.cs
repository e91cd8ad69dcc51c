// Stand-in for Couchbase.Lite.Query: the query builder, evaluated in memory over the documents
// with N1QL's missing/null rules, and live queries that report new results after a save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Couchbase.Lite.Query
{
    /// <summary>
    /// The value of a property that a document does not have.
    /// </summary>
    internal sealed class Missing
    {
        internal static readonly Missing Value = new Missing();
    }

    internal sealed class Row
    {
        internal string Id;
        internal Dictionary<string, object> Body;
        internal Dictionary<string, object> Variables = new Dictionary<string, object>();
    }

    public interface IExpression
    {
        IExpression EqualTo(IExpression other);
        IExpression And(IExpression other);
        IExpression Or(IExpression other);
        IExpression Is(IExpression other);
        IExpression IsNot(IExpression other);
        IExpression Like(IExpression other);
        IExpression GreaterThan(IExpression other);
        IExpression LessThan(IExpression other);
        IExpression NotNullOrMissing();
        IExpression In(params IExpression[] list);
    }

    public interface IVariableExpression : IExpression
    {
    }

    internal class Expr : IVariableExpression
    {
        private readonly Func<Row, object> _eval;

        internal Expr(Func<Row, object> eval, bool aggregate = false)
        {
            _eval = eval;
            IsAggregate = aggregate;
        }

        internal bool IsAggregate { get; }

        internal object Eval(Row row) => _eval(row);

        internal static object Eval(IExpression e, Row row) => ((Expr)e).Eval(row);

        private static bool IsNothing(object v) => v == null || v is Missing;

        private static int Rank(object v)
        {
            switch (v)
            {
                case null: return 0;
                case bool _: return 1;
                case long _:
                case double _: return 2;
                case string _: return 3;
                case IList _: return 4;
                default: return 5;
            }
        }

        /// <summary>
        /// Orders values of one type among themselves and of different types by N1QL's type order.
        /// </summary>
        internal static int Compare(object a, object b)
        {
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb) return ra.CompareTo(rb);
            switch (a)
            {
                case bool x: return x.CompareTo((bool)b);
                case string s: return string.CompareOrdinal(s, (string)b);
                case long l when b is long m: return l.CompareTo(m);
                case null: return 0;
            }
            if (ra == 2) return Values.ToDouble(a).CompareTo(Values.ToDouble(b));
            return string.CompareOrdinal(JsonConvert.SerializeObject(a), JsonConvert.SerializeObject(b));
        }

        private IExpression Compare(IExpression other, Func<int, bool> test)
        {
            return new Expr(r =>
            {
                object a = Eval(r), b = Eval(other, r);
                if (a is Missing || b is Missing) return Missing.Value;
                if (a == null || b == null) return null;
                return test(Compare(a, b));
            });
        }

        public IExpression EqualTo(IExpression other) => Compare(other, c => c == 0);

        public IExpression GreaterThan(IExpression other) => Compare(other, c => c > 0);

        public IExpression LessThan(IExpression other) => Compare(other, c => c < 0);

        public IExpression And(IExpression other)
        {
            return new Expr(r =>
            {
                object a = Eval(r), b = Eval(other, r);
                if (a is bool x && !x || b is bool y && !y) return false;
                if (a is Missing || b is Missing) return Missing.Value;
                if (a == null || b == null) return null;
                return true;
            });
        }

        public IExpression Or(IExpression other)
        {
            return new Expr(r =>
            {
                object a = Eval(r), b = Eval(other, r);
                if (a is bool x && x || b is bool y && y) return true;
                if (a == null || b == null) return null;
                if (a is Missing || b is Missing) return Missing.Value;
                return false;
            });
        }

        /// <summary>
        /// Null-safe equality: missing and null are equal to each other only.
        /// </summary>
        public IExpression Is(IExpression other)
        {
            return new Expr(r =>
            {
                object a = Eval(r), b = Eval(other, r);
                if (IsNothing(a) || IsNothing(b)) return IsNothing(a) && IsNothing(b);
                return Compare(a, b) == 0;
            });
        }

        public IExpression IsNot(IExpression other)
        {
            return Expression.Not(Is(other));
        }

        public IExpression Like(IExpression other)
        {
            return new Expr(r =>
            {
                object a = Eval(r), b = Eval(other, r);
                if (a is Missing || b is Missing) return Missing.Value;
                if (!(a is string s) || !(b is string p)) return null;
                var pattern = "^" + string.Concat(p.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$";
                return Regex.IsMatch(s, pattern, RegexOptions.Singleline);
            });
        }

        public IExpression NotNullOrMissing()
        {
            return new Expr(r => !IsNothing(Eval(r)));
        }

        public IExpression In(params IExpression[] list)
        {
            return new Expr(r =>
            {
                var a = Eval(r);
                if (a is Missing) return Missing.Value;
                if (a == null) return null;
                return list.Any(e =>
                {
                    var b = Eval(e, r);
                    return !IsNothing(b) && Compare(a, b) == 0;
                });
            });
        }
    }

    public static class Expression
    {
        public static IExpression Property(string name)
        {
            // Only a top-level key is looked up. A dotted key path such as "a.b", which Couchbase
            // Lite resolves into nested dictionaries, is read here as one literal key and usually
            // gives missing.
            return new Expr(r => r.Body.TryGetValue(name, out var v) ? v : Missing.Value);
        }

        public static IExpression String(string value) => new Expr(r => value);

        public static IExpression Int(int value) => new Expr(r => (long)value);

        public static IExpression Long(long value) => new Expr(r => value);

        public static IExpression Double(double value) => new Expr(r => value);

        public static IExpression Boolean(bool value) => new Expr(r => value);

        public static IExpression Not(IExpression expression)
        {
            return new Expr(r =>
            {
                var v = Expr.Eval(expression, r);
                if (v is bool b) return !b;
                return v;
            });
        }
    }

    public static class Meta
    {
        public static IExpression ID { get; } = new Expr(r => r.Id);
    }

    public static class Function
    {
        /// <summary>
        /// Counts the rows for which the expression is neither null nor missing.
        /// </summary>
        public static IExpression Count(IExpression expression) => new CountExpr(expression);

        public static IExpression Lower(IExpression expression)
        {
            return new Expr(r =>
            {
                var v = Expr.Eval(expression, r);
                if (v is Missing) return v;
                return (v as string)?.ToLowerInvariant();
            });
        }
    }

    internal sealed class CountExpr : Expr
    {
        internal CountExpr(IExpression counted) : base(r => null, true)
        {
            Counted = counted;
        }

        internal IExpression Counted { get; }
    }

    public static class ArrayFunction
    {
        public static IExpression Length(IExpression expression)
        {
            return new Expr(r =>
            {
                var v = Expr.Eval(expression, r);
                if (v is Missing) return v;
                return v is IList l ? (object)(long)l.Count : null;
            });
        }
    }

    public interface IArrayExpressionIn
    {
        IArrayExpressionSatisfies In(IExpression expression);
    }

    public interface IArrayExpressionSatisfies
    {
        IExpression Satisfies(IExpression expression);
    }

    internal sealed class VariableExpr : Expr
    {
        internal VariableExpr(string name) : base(r => r.Variables.TryGetValue(name, out var v) ? v : Missing.Value)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    public static class ArrayExpression
    {
        public static IVariableExpression Variable(string name) => new VariableExpr(name);

        public static IArrayExpressionIn Any(IVariableExpression variable) => new AnyExpr((VariableExpr)variable);

        /// <summary>
        /// True when the condition holds for at least one element of the array.
        /// </summary>
        private sealed class AnyExpr : IArrayExpressionIn, IArrayExpressionSatisfies
        {
            private readonly VariableExpr _variable;
            private IExpression _array;

            internal AnyExpr(VariableExpr variable)
            {
                _variable = variable;
            }

            public IArrayExpressionSatisfies In(IExpression expression)
            {
                _array = expression;
                return this;
            }

            public IExpression Satisfies(IExpression expression)
            {
                return new Expr(r =>
                {
                    var arr = Expr.Eval(_array, r);
                    if (arr is Missing) return Missing.Value;
                    if (!(arr is IList list)) return null;
                    foreach (var item in list)
                    {
                        var inner = new Row { Id = r.Id, Body = r.Body, Variables = new Dictionary<string, object>(r.Variables) };
                        inner.Variables[_variable.Name] = item;
                        if (Expr.Eval(expression, inner) is bool b && b) return true;
                    }
                    return false;
                });
            }
        }
    }
}
