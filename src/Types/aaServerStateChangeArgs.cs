using System;

namespace ElleLix.HistClient.Database
{
    /// <summary>Arguments of the server state change event.</summary>
    public class aaServerStateChangeArgs : EventArgs
    {
        public aaServerStateChangeArgs(IServerInterface server, aaServerState state, DateTime when, string message)
        {
            Server = server;
            State = state;
            When = when;
            Message = message;
        }

        /// <summary>The server whose state changed.</summary>
        public IServerInterface Server { get; }

        /// <summary>The new state.</summary>
        public aaServerState State { get; }

        /// <summary>When the state changed.</summary>
        public DateTime When { get; }

        /// <summary>The message that goes with the change.</summary>
        public string Message { get; }
    }
}
