using System.Runtime.InteropServices;

namespace ElleLix.HistClient.Database
{
    /// <summary>A server list, as its servers see it.</summary>
    [ComVisible(true)]
    public interface IServersInterface
    {
    }
}
