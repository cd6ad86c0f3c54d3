// Replacement for Microsoft.OData.Client (no net48 version served here): thrown when a query fails.
using System;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// A query failed: the service answered with an error status, or did not answer.
    /// </summary>
    public sealed class DataServiceQueryException : InvalidOperationException
    {
        internal DataServiceQueryException(string message, Exception innerException, QueryOperationResponse response)
            : base(message, innerException)
        {
            Response = response;
        }

        /// <summary>
        /// The failed request and its status code.
        /// </summary>
        public QueryOperationResponse Response { get; }
    }
}
