// Replacement for Microsoft.OData.Client (no net48 version served here): a request about to be sent, whose headers can be set.
using System;
using System.Net;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// Wraps the HttpWebRequest that a <see cref="DataServiceContext"/> is about to send.
    /// </summary>
    public class DataServiceClientRequestMessage
    {
        private readonly HttpWebRequest request;

        internal DataServiceClientRequestMessage(HttpWebRequest request)
        {
            this.request = request;
        }

        /// <summary>
        /// Sets a header of the request (the headers that HttpWebRequest keeps as properties included).
        /// </summary>
        public void SetHeader(string headerName, string headerValue)
        {
            if (string.Equals(headerName, "User-Agent", StringComparison.OrdinalIgnoreCase))
            {
                request.UserAgent = headerValue;
            }
            else if (string.Equals(headerName, "Accept", StringComparison.OrdinalIgnoreCase))
            {
                request.Accept = headerValue;
            }
            else
            {
                request.Headers[headerName] = headerValue;
            }
        }
    }
}
