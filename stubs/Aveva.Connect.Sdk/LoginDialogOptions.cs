// Stand-in for the cloud sign-in SDK (not to be had here): the sign-in options the library sets.
using System;
using System.Collections.Generic;

namespace Aveva.Connect.Sdk.Authentication
{
    /// <summary>
    /// Options of a sign-in: client, authority, audience and addresses.
    /// </summary>
    public class LoginDialogOptions
    {
        public string ResponseType { get; set; }
        public List<string> Scopes { get; set; }
        public bool ValidateMissingContextClaims { get; set; }
        public object Extra { get; set; }
        public string Audience { get; set; }
        public string ClientId { get; set; }
        public string Authority { get; set; }
        public Uri RedirectUri { get; set; }
        public Uri AdditionalLogoutUri { get; set; }
        public bool AlwaysSignIn { get; set; }
    }
}
