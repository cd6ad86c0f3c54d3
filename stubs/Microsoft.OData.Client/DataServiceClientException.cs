// Replacement for Microsoft.OData.Client (no net48 version served here): the error answer of the service.
using System;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// The service answered with an error status; the message is the body of the answer.
    /// </summary>
    public sealed class DataServiceClientException : InvalidOperationException
    {
        internal DataServiceClientException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// The HTTP status code of the answer.
        /// </summary>
        public int StatusCode { get; }
    }
}
