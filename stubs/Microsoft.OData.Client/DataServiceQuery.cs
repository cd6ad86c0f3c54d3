// Replacement for Microsoft.OData.Client (no net48 version served here): the query base class (a LINQ query sent as an OData URL).
using System;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// A query on an OData service.
    /// </summary>
    public abstract class DataServiceQuery : DataServiceRequest, IQueryable
    {
        internal DataServiceQuery()
        {
        }

        /// <summary>
        /// The type of the entities the query answers.
        /// </summary>
        public abstract Type ElementType { get; }

        /// <summary>
        /// The LINQ expression of the query.
        /// </summary>
        public abstract Expression Expression { get; }

        /// <summary>
        /// The provider that builds further queries from this one.
        /// </summary>
        public abstract IQueryProvider Provider { get; }

        /// <summary>
        /// Sends the query and returns the first page as a <see cref="QueryOperationResponse"/>.
        /// </summary>
        public IEnumerable Execute()
        {
            return ExecuteCore();
        }

        internal abstract IEnumerable ExecuteCore();

        internal abstract IEnumerator GetEnumeratorCore();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumeratorCore();
        }
    }
}
