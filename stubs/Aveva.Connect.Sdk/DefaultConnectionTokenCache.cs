// Stand-in for the cloud sign-in SDK (not to be had here): the token cache; the stand-in keeps nothing.
namespace Aveva.Connect.Sdk.Authentication
{
    /// <summary>
    /// Token cache of a <see cref="UserConnection"/>.
    /// </summary>
    public class DefaultConnectionTokenCache
    {
    }
}
