// Replacement for Microsoft.OData.Client (no net48 version served here): the answer to one query request (one page of entities).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// Status of an answer from the service.
    /// </summary>
    public abstract class OperationResponse
    {
        internal OperationResponse(int statusCode)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// The HTTP status code (0 when the service did not answer).
        /// </summary>
        public int StatusCode { get; }
    }

    /// <summary>
    /// The answer to a query.
    /// </summary>
    public abstract class QueryOperationResponse : OperationResponse, IEnumerable
    {
        internal QueryOperationResponse(Uri requestUri, int statusCode) : base(statusCode)
        {
            Query = new UriRequest(requestUri);
        }

        /// <summary>
        /// The request that was sent.
        /// </summary>
        public DataServiceRequest Query { get; }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumeratorCore();
        }

        internal abstract IEnumerator GetEnumeratorCore();
    }

    /// <summary>
    /// One page of entities and the link to the next page, if any.
    /// </summary>
    public sealed class QueryOperationResponse<T> : QueryOperationResponse, IEnumerable<T>
    {
        private readonly IEnumerable<T> items;
        private readonly Uri nextLink;

        internal QueryOperationResponse(Uri requestUri, int statusCode, IEnumerable<T> items, Uri nextLink) : base(requestUri, statusCode)
        {
            this.items = items;
            this.nextLink = nextLink;
        }

        /// <summary>
        /// The continuation to the next page, or null on the last page.
        /// </summary>
        public DataServiceQueryContinuation<T> GetContinuation()
        {
            return nextLink == null ? null : new DataServiceQueryContinuation<T>(nextLink);
        }

        /// <summary>
        /// Enumerates the entities of this page.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        internal override IEnumerator GetEnumeratorCore()
        {
            return GetEnumerator();
        }
    }
}
