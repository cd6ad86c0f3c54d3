// Replacement for Microsoft.OData.Client (no net48 version served here): a request to the service, known by its address.
using System;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// A request to an OData service.
    /// </summary>
    public abstract class DataServiceRequest
    {
        /// <summary>
        /// The address the request is sent to.
        /// </summary>
        public abstract Uri RequestUri { get; }
    }

    internal sealed class UriRequest : DataServiceRequest
    {
        private readonly Uri uri;

        internal UriRequest(Uri uri)
        {
            this.uri = uri;
        }

        public override Uri RequestUri => uri;
    }
}
