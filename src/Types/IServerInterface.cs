using System.Runtime.InteropServices;
using System.Xml;

namespace ElleLix.HistClient.Database
{
    /// <summary>What a server list calls on each of its servers.</summary>
    [ComVisible(true)]
    public interface IServerInterface
    {
        /// <summary>The server's name.</summary>
        string Name { get; }

        /// <summary>True while the server is logged on.</summary>
        bool LoggedOn { get; }

        /// <summary>True when the server is reached over HTTP.</summary>
        bool UseHttp { get; }

        /// <summary>The server's type.</summary>
        aaServerType ServerType { get; }

        /// <summary>Sets (or, with null, clears) the list the server belongs to.</summary>
        void SetServerList(IServersInterface serverList);

        /// <summary>Logs on; returns true on success.</summary>
        bool LogOn(out string statusMessage);

        /// <summary>Logs off.</summary>
        void LogOff();

        /// <summary>Logs on without asking the user.</summary>
        bool QuickLogon();

        /// <summary>Writes the server's entry into the servers document.</summary>
        void CreateXml(XmlDocument doc, XmlElement element);
    }
}
