// Stand-in for the cloud sign-in SDK (not to be had here): a sign-in service that shows no dialog and answers at
// once an unsigned JWT (alg "none") with aud = Audience, azp = ClientId and tenantid from HISTCLIENT_TENANT_ID, or,
// with HISTCLIENT_SIGNIN_CANCELLED set, ends the sign-in cancelled, as a user closing the dialog does.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Aveva.Connect.Sdk.Authentication.RefreshTokenStorage;
using Aveva.Connect.Sdk.Winforms.Edge;

namespace Aveva.Connect.Sdk.Authentication
{
    /// <summary>
    /// A signed-in user's connection, which hands out access tokens.
    /// </summary>
    public class UserConnection
    {
        /// <summary>
        /// Environment variable that gives the tenantid claim of the token.
        /// </summary>
        public const string TenantIdVariable = "HISTCLIENT_TENANT_ID";

        /// <summary>
        /// Environment variable that, when set, cancels every sign-in.
        /// </summary>
        public const string CancelVariable = "HISTCLIENT_SIGNIN_CANCELLED";

        private readonly LoginDialogOptions options;

        public UserConnection(LoginDialogOptions options, HttpClient httpClient, LoginDialog loginDialog,
            ProgramDataRefreshTokenStorage refreshTokenStorage, DefaultConnectionTokenCache tokenCache)
        {
            this.options = options;
        }

        /// <summary>
        /// An access token for the options' audience; the task is already complete, or cancelled.
        /// </summary>
        public Task<string> GetAccessTokenAsync()
        {
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(CancelVariable)))
            {
                var cancelled = new TaskCompletionSource<string>();
                cancelled.SetCanceled();
                return cancelled.Task;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new Dictionary<string, object>
            {
                { "iss", options.Authority },
                { "aud", options.Audience },
                { "azp", options.ClientId },
                { "tenantid", Environment.GetEnvironmentVariable(TenantIdVariable) ?? "00000000-0000-0000-0000-000000000001" },
                { "iat", now },
                { "exp", now + 3600 },
            };
            var serializer = new JavaScriptSerializer();
            string token = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(serializer.Serialize(claims)) + ".";
            return Task.FromResult(token);
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
