/*
 * Logon states of a server, with fixed numbers from NotLoggedOn (0) to LoggedOn (5).
 */
namespace ElleLix.HistClient.Database
{
    /// <summary>Connection state of a server.</summary>
    public enum aaServerState
    {
        NotLoggedOn = 0,
        LoggedOff = 1,
        AttemptingLogon = 2,
        LoggingOn = 3,
        LogOnFailed = 4,
        LoggedOn = 5
    }
}
