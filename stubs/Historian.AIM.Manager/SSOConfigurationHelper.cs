// Stand-in for the identity manager (not to be had here): the licence answer is always Standard, never NameKey,
// so single sign-on stays off.
namespace Historian.AIM.Manager.Helper
{
    /// <summary>
    /// Single sign-on configuration.
    /// </summary>
    public static class SSOConfigurationHelper
    {
        /// <summary>
        /// The licence mode: always <see cref="LicenseModeEnum.Standard"/>.
        /// </summary>
        public static LicenseModeEnum GetLicenseMode()
        {
            return LicenseModeEnum.Standard;
        }
    }
}
