using System;

namespace ElleLix.HistClient.Database
{
    /// <summary>Arguments of the server added, updated and removed events.</summary>
    public class aaServerListChangeArgs : EventArgs
    {
        public aaServerListChangeArgs(IServerInterface server)
        {
            Server = server;
        }

        /// <summary>The server that was added, updated or removed.</summary>
        public IServerInterface Server { get; }
    }
}
