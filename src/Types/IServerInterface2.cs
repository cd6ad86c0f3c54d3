using System.Runtime.InteropServices;

namespace ElleLix.HistClient.Database
{
    /// <summary>Server interface of the HTTP (REST) servers.</summary>
    [ComVisible(true)]
    public interface IServerInterface2 : IServerInterface
    {
    }
}
