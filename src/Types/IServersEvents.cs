/*
 * Declares, for COM clients through IDispatch, the events of a server list; each method has the
 * signature of the matching delegate type.
 */
using System.Runtime.InteropServices;

namespace ElleLix.HistClient.Database
{
    /// <summary>COM event interface of a server list: one method per event.</summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IServersEvents
    {
        void OnServerAdded(object sender, aaServerListChangeArgs e);

        void OnServerUpdated(object sender, aaServerListChangeArgs e);

        void OnServerRemoved(object sender, aaServerListChangeArgs e);

        void OnServerStateChange(object sender, aaServerStateChangeArgs e);

        /// <summary>
        /// Returns the user's answer; data is passed by reference, so the handler can send a value
        /// back.
        /// </summary>
        bool OnNotifyUser(IServerInterface server, aaUserNotification notification, string message, ref object data);

        void OnUpdateTagList(IServerInterface primaryServer, string connectedServer);
    }
}
