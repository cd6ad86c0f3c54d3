// Replacement for Microsoft.OData.Client (no net48 version served here): the link to the next page of a paged answer.
using System;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// Points to the next page of a query's answer.
    /// </summary>
    public sealed class DataServiceQueryContinuation<T>
    {
        internal DataServiceQueryContinuation(Uri nextLinkUri)
        {
            NextLinkUri = nextLinkUri;
        }

        /// <summary>
        /// The address of the next page.
        /// </summary>
        public Uri NextLinkUri { get; }

        /// <summary>
        /// The address of the next page, as text.
        /// </summary>
        public override string ToString()
        {
            return NextLinkUri.AbsoluteUri;
        }
    }
}
