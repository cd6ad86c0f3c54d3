// Stand-in for the identity manager (not to be had here): single sign-on log-off without a form.
namespace Historian.AIM.Manager.Registration
{
    /// <summary>
    /// Single sign-on forms.
    /// </summary>
    public static class SSOLoginForm
    {
        /// <summary>
        /// Logs the session off and clears it.
        /// </summary>
        public static void ShowLogOff(ref SSOClientAuthentication client)
        {
            client = null;
        }
    }
}
