/*
 * Plain data types for a Google OAuth sign-in, with no logic of their own. TokenResponse and
 * UserInfo carry JsonProperty attributes so Newtonsoft.Json maps snake_case token and profile JSON
 * keys onto them. CallbackResult holds a redirect's code, state and error values, and
 * GoogleOAuthResult gathers success, tokens, profile details and an error message into one
 * outcome.
 */
using System.Net.Http;
using System.Web;
using Newtonsoft.Json;
using Serilog;

namespace lannotix.client.windows.Services
{
    public class GoogleOAuthResult
    {
        public bool Success { get; set; }
        public string AccessToken { get; set; }
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        public int ExpiresIn { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string Picture { get; set; }
        public string Error { get; set; }
    }

    public class CallbackResult
    {
        public string Code { get; set; }
        public string State { get; set; }
        public string Error { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("id_token")]
        public string IdToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Lifetime in seconds, as OAuth 2.0 token responses report it; an absent key leaves 0.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }
    }

    public class UserInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// Bound as a non-nullable bool, so a JSON null here makes Newtonsoft.Json throw instead of
        /// giving false.
        /// </summary>
        [JsonProperty("verified_email")]
        public bool VerifiedEmail { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("given_name")]
        public string GivenName { get; set; }

        [JsonProperty("family_name")]
        public string FamilyName { get; set; }

        [JsonProperty("picture")]
        public string Picture { get; set; }

        [JsonProperty("locale")]
        public string Locale { get; set; }
    }
}
