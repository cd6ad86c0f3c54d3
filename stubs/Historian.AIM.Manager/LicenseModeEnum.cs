// Stand-in for the identity manager (not to be had here): the licence modes.
namespace Historian.AIM.Manager.Helper
{
    /// <summary>
    /// Licence mode of the installation; NameKey turns single sign-on on.
    /// </summary>
    public enum LicenseModeEnum
    {
        NameKey,
        Standard,
    }
}
