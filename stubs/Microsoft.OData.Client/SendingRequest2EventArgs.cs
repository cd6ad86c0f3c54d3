// Replacement for Microsoft.OData.Client (no net48 version served here): the arguments of DataServiceContext.SendingRequest2.
using System;

namespace Microsoft.OData.Client
{
    /// <summary>
    /// Gives the handlers of <see cref="DataServiceContext.SendingRequest2"/> the request about to be sent.
    /// </summary>
    public class SendingRequest2EventArgs : EventArgs
    {
        internal SendingRequest2EventArgs(DataServiceClientRequestMessage requestMessage)
        {
            RequestMessage = requestMessage;
        }

        /// <summary>
        /// The request about to be sent.
        /// </summary>
        public DataServiceClientRequestMessage RequestMessage { get; }
    }
}
