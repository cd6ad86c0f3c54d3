// Stand-in for the identity manager (not to be had here): a single sign-on client session, never created here.
namespace Historian.AIM.Manager.Registration
{
    /// <summary>
    /// A single sign-on client session.
    /// </summary>
    public class SSOClientAuthentication
    {
    }
}
