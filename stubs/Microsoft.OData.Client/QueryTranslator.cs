// Replacement for Microsoft.OData.Client (no net48 version served here): turns a LINQ query expression into an OData URL
// ($filter with eq/toupper/contains, Where clauses joined by and; $orderby); captured values are evaluated here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Microsoft.OData.Client
{
    internal static class QueryTranslator
    {
        internal static Uri BuildUri(Uri resource, IEnumerable<KeyValuePair<string, string>> options, Expression expression)
        {
            var filters = new List<string>();
            var orders = new List<string>();
            Collect(expression, filters, orders);
            var parts = new List<string>();
            if (filters.Count > 0)
            {
                parts.Add("$filter=" + Uri.EscapeDataString(string.Join(" and ", filters)));
            }
            if (orders.Count > 0)
            {
                parts.Add("$orderby=" + Uri.EscapeDataString(string.Join(",", orders)));
            }
            parts.AddRange(options.Select(o => o.Key + "=" + o.Value));
            return new Uri(resource.AbsoluteUri + (parts.Count > 0 ? "?" + string.Join("&", parts) : ""));
        }

        private static void Collect(Expression expression, List<string> filters, List<string> orders)
        {
            var call = expression as MethodCallExpression;
            if (call == null)
            {
                if (expression is ConstantExpression)
                {
                    return;
                }
                throw new NotSupportedException("Query expression not supported: " + expression);
            }
            if (call.Method.DeclaringType != typeof(Queryable))
            {
                throw new NotSupportedException("Query operator not supported: " + call.Method.Name);
            }
            Collect(call.Arguments[0], filters, orders);
            var lambda = (LambdaExpression)StripQuotes(call.Arguments[1]);
            ParameterExpression p = lambda.Parameters[0];
            switch (call.Method.Name)
            {
                case "Where":
                    filters.Add(Filter(lambda.Body, p));
                    break;
                case "OrderBy":
                case "OrderByDescending":
                    orders.Clear();
                    orders.Add(Filter(lambda.Body, p) + (call.Method.Name.EndsWith("Descending") ? " desc" : ""));
                    break;
                default:
                    // Only Where, OrderBy and OrderByDescending are translated, and anything else
                    // throws; the library also turns operators such as Take, Skip, ThenBy and
                    // Select into $top, $skip, $orderby and $select.
                    throw new NotSupportedException("Query operator not supported: " + call.Method.Name);
            }
        }

        private static Expression StripQuotes(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        private static string Filter(Expression e, ParameterExpression p)
        {
            if (!ParameterFinder.Uses(e, p))
            {
                return Literal(e is ConstantExpression ? ((ConstantExpression)e).Value : Expression.Lambda(e).Compile().DynamicInvoke());
            }
            switch (e)
            {
                case BinaryExpression b when b.NodeType == ExpressionType.Equal:
                    return Filter(b.Left, p) + " eq " + Filter(b.Right, p);
                case MemberExpression m when m.Expression == p:
                    return m.Member.Name;
                case MethodCallExpression c when c.Object != null && c.Arguments.Count == 0 && c.Method.Name == "ToUpper":
                    return "toupper(" + Filter(c.Object, p) + ")";
                case MethodCallExpression c when c.Object != null && c.Object.Type == typeof(string) && c.Arguments.Count == 1 && c.Method.Name == "Contains":
                    return "contains(" + Filter(c.Object, p) + "," + Filter(c.Arguments[0], p) + ")";
                case MethodCallExpression c when c.Object != null && c.Arguments.Count == 1 && c.Method.Name == "Equals":
                    return Filter(c.Object, p) + " eq " + Filter(c.Arguments[0], p);
            }
            throw new NotSupportedException("Filter expression not supported: " + e);
        }

        private static string Literal(object value)
        {
            // Every non-null value is quoted as a string, numbers and dates included, where the
            // library writes numbers unquoted and dates in their OData literal form.
            return value == null ? "null" : "'" + value.ToString().Replace("'", "''") + "'";
        }

        private sealed class ParameterFinder : ExpressionVisitor
        {
            private readonly ParameterExpression parameter;
            private bool found;

            private ParameterFinder(ParameterExpression parameter)
            {
                this.parameter = parameter;
            }

            internal static bool Uses(Expression e, ParameterExpression p)
            {
                var finder = new ParameterFinder(p);
                finder.Visit(e);
                return finder.found;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                found |= node == parameter;
                return node;
            }
        }
    }
}
