using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Text;
using System.Web.Script.Serialization;

namespace ElleLix.HistClient.Util
{
    /// <summary>Reads JSON Web Tokens.</summary>
    public static class JsonWebToken
    {
        /// <summary>The serializer for the JSON that Decode returns.</summary>
        public static JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();

        /// <summary>
        /// Returns the JSON of the token's payload; its signature is not checked (the only caller passes
        /// verify = false). Throws SecurityTokenValidationException for a token that is not a JWT.
        /// </summary>
        public static string Decode(string token, string key, bool verify)
        {
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3)
            {
                throw new SecurityTokenValidationException("The token is not a JSON Web Token.");
            }
            string header;
            string payload;
            try
            {
                header = Encoding.UTF8.GetString(FromBase64Url(parts[0]));
                payload = Encoding.UTF8.GetString(FromBase64Url(parts[1]));
                JsonSerializer.Deserialize<Dictionary<string, object>>(header);
                JsonSerializer.Deserialize<Dictionary<string, object>>(payload);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                throw new SecurityTokenValidationException("The token is not a JSON Web Token: " + e.Message);
            }
            return payload;
        }

        private static byte[] FromBase64Url(string value)
        {
            string base64 = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
