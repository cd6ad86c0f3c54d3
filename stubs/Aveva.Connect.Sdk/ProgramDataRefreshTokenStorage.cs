// Stand-in for the cloud sign-in SDK (not to be had here): refresh-token storage per client; the stand-in stores nothing.
namespace Aveva.Connect.Sdk.Authentication.RefreshTokenStorage
{
    /// <summary>
    /// Refresh-token storage of one client.
    /// </summary>
    public class ProgramDataRefreshTokenStorage
    {
        public ProgramDataRefreshTokenStorage(string clientId)
        {
            ClientId = clientId;
        }

        /// <summary>
        /// The client whose tokens are stored.
        /// </summary>
        public string ClientId { get; }
    }
}
