using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Security.Cryptography;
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
        /// Returns the JSON of the token's payload. With verify, the HMAC signature (HS256, HS384, HS512)
        /// is checked with the key. Throws SecurityTokenValidationException for a token that is not a JWT.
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
            if (verify)
            {
                Verify(parts, JsonSerializer.Deserialize<Dictionary<string, object>>(header), key);
            }
            return payload;
        }

        private static void Verify(string[] parts, Dictionary<string, object> header, string key)
        {
            object alg;
            header.TryGetValue("alg", out alg);
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? string.Empty);
            HMAC hmac;
            switch (alg as string)
            {
                case "HS256": hmac = new HMACSHA256(keyBytes); break;
                case "HS384": hmac = new HMACSHA384(keyBytes); break;
                case "HS512": hmac = new HMACSHA512(keyBytes); break;
                default: throw new SecurityTokenValidationException("Unsupported signature algorithm: " + alg);
            }
            using (hmac)
            {
                string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (expected != parts[2])
                {
                    throw new SecurityTokenValidationException("Invalid token signature.");
                }
            }
        }

        private static byte[] FromBase64Url(string value)
        {
            string base64 = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
