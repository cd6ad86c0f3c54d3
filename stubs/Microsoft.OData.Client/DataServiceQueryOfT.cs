// Replacement for Microsoft.OData.Client (no net48 version served here): a typed query. Where and OrderBy become $filter and
// $orderby; a Select on top runs locally over the fetched entities.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// A query on an entity set or navigation path of an OData service.
    /// </summary>
    public class DataServiceQuery<T> : DataServiceQuery, IOrderedQueryable<T>, IQueryProvider
    {
        private readonly KeyValuePair<string, string>[] options;
        private readonly Expression expression;

        internal DataServiceQuery(DataServiceContext context, string resourcePath, KeyValuePair<string, string>[] options, Expression expression)
        {
            Context = context;
            ResourcePath = resourcePath;
            this.options = options;
            this.expression = expression ?? Expression.Constant(this);
        }

        /// <summary>
        /// The context the query is sent through.
        /// </summary>
        public DataServiceContext Context { get; }

        /// <summary>
        /// The path below the service root (entity set, key and navigation segments).
        /// </summary>
        public string ResourcePath { get; }

        /// <inheritdoc/>
        public override Type ElementType => typeof(T);

        /// <inheritdoc/>
        public override Expression Expression => expression;

        /// <inheritdoc/>
        public override IQueryProvider Provider => this;

        /// <summary>
        /// The URL the query is sent to (a Select on top is left out: it runs locally).
        /// </summary>
        public override Uri RequestUri => QueryTranslator.BuildUri(Context.ResolvePath(ResourcePath), options, Projection?.Arguments[0] ?? expression);

        private MethodCallExpression Projection
        {
            get
            {
                var call = expression as MethodCallExpression;
                return call != null && call.Method.DeclaringType == typeof(Queryable) && call.Method.Name == "Select" ? call : null;
            }
        }

        /// <summary>
        /// A new query with the option added (this one is left as it is).
        /// </summary>
        public DataServiceQuery<T> AddQueryOption(string name, object value)
        {
            string text = value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is string)
            {
                text = Uri.EscapeDataString(text);
            }
            var added = options.Concat(new[] { new KeyValuePair<string, string>(name, text) }).ToArray();
            return new DataServiceQuery<T>(Context, ResourcePath, added, expression is ConstantExpression ? null : expression);
        }

        /// <summary>
        /// Sends the query and returns the first page as a <see cref="QueryOperationResponse{T}"/>.
        /// </summary>
        public new IEnumerable<T> Execute()
        {
            if (Projection != null)
            {
                throw new NotSupportedException("Execute() of a projected query; enumerate it instead.");
            }
            return Context.ExecutePage<T>(RequestUri);
        }

        /// <summary>
        /// Sends the query and enumerates the entities of every page (following the next links).
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            MethodCallExpression select = Projection;
            if (select != null)
            {
                Type sourceType = select.Method.GetGenericArguments()[0];
                var local = (IQueryable)GetType().GetMethod(nameof(Fetched), BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(sourceType).Invoke(this, new object[] { select.Arguments[0] });
                return local.Provider.CreateQuery<T>(Expression.Call(select.Method, local.Expression, select.Arguments[1])).GetEnumerator();
            }
            return EnumeratePages();
        }

        private IEnumerator<T> EnumeratePages()
        {
            QueryOperationResponse<T> page = Context.ExecutePage<T>(RequestUri);
            while (true)
            {
                foreach (T item in page)
                {
                    yield return item;
                }
                DataServiceQueryContinuation<T> next = page.GetContinuation();
                if (next == null)
                {
                    yield break;
                }
                page = Context.ExecutePage<T>(next.NextLinkUri);
            }
        }

        internal DataServiceQuery<TElement> Derive<TElement>(Expression derived)
        {
            return new DataServiceQuery<TElement>(Context, ResourcePath, options, derived);
        }

        private IQueryable Fetched<TElement>(Expression source)
        {
            // LINQ to objects over the entities that the source query fetches.
            return new EnumerableQuery<TElement>(Derive<TElement>(source).ToList());
        }

        internal override IEnumerable ExecuteCore()
        {
            return Execute();
        }

        internal override IEnumerator GetEnumeratorCore()
        {
            return GetEnumerator();
        }

        IQueryable<TElement> IQueryProvider.CreateQuery<TElement>(Expression derived)
        {
            return Derive<TElement>(derived);
        }

        IQueryable IQueryProvider.CreateQuery(Expression derived)
        {
            Type element = derived.Type.GetInterfaces().Concat(new[] { derived.Type })
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
            return (IQueryable)GetType().GetMethod(nameof(Derive), BindingFlags.NonPublic | BindingFlags.Instance)
                .MakeGenericMethod(element).Invoke(this, new object[] { derived });
        }

        TResult IQueryProvider.Execute<TResult>(Expression query)
        {
            throw new NotSupportedException("Only enumeration of OData queries is supported.");
        }

        object IQueryProvider.Execute(Expression query)
        {
            throw new NotSupportedException("Only enumeration of OData queries is supported.");
        }
    }
}
