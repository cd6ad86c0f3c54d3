// Stand-in for the cloud sign-in SDK (not to be had here): the sign-in dialog; the stand-in never shows it.
using System.Net.Http;
using Aveva.Connect.Sdk.Authentication;

namespace Aveva.Connect.Sdk.Winforms.Edge
{
    /// <summary>
    /// Sign-in dialog with its options.
    /// </summary>
    public class LoginDialog
    {
        public LoginDialog(LoginDialogOptions options, HttpClient httpClient)
        {
            Options = options;
        }

        /// <summary>
        /// The options the dialog signs in with.
        /// </summary>
        public LoginDialogOptions Options { get; }
    }
}
