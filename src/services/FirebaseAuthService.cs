/*
 * Wraps Firebase Auth's REST endpoints. Every public call posts a JSON body through PostAsync,
 * which builds the accounts: address with the API key, sends it through AppConfig.ServiceUrl and
 * turns a non-success reply into an exception. The sign-in methods only return Firebase's reply
 * and store nothing. RefreshTokensFromStorage later reads what SecureStorage holds. CurrentIdToken
 * mirrors the session token, and AuthenticationStateChanged is raised when a stored session is
 * taken up, when it expires and on sign-out.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using lannotix.client.windows.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace lannotix.client.windows.services
{
    /// <summary>
    /// Reply of signUp, signInWithPassword and signInWithIdp.
    /// </summary>
    public class FirebaseAuthResponse
    {
        /// <summary>
        /// Newtonsoft matches JSON names to properties case-insensitively, so the reply's camelCase
        /// idToken, refreshToken, localId and email fill these.
        /// </summary>
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        public string LocalId { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// One user of the accounts:lookup reply.
    /// </summary>
    public class FirebaseUserInfo
    {
        public string LocalId { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Stays false when the lookup reply has no emailVerified field.
        /// </summary>
        public bool EmailVerified { get; set; }
    }

    /// <summary>
    /// E-mail/password and Google sign-in through Firebase Auth's REST API, and the session's ID token.
    /// A failed call throws an exception whose message is Firebase's error message.
    /// </summary>
    public class FirebaseAuthService
    {
        /// <summary>
        /// Sent with a message in AuthenticationStateChangedEventArgs. SignedIn carries the stored
        /// email, SessionExpired the exception message, and SignedOut null.
        /// </summary>
        public enum AuthState
        {
            SignedOut,
            SignedIn,
            SessionExpired
        }

        private const string AUTH_BASE = "https://identitytoolkit.googleapis.com/v1/accounts:";
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly TokenProvider _tokenProvider = new TokenProvider();

        /// <summary>
        /// Subscribers must attach to this shared instance to see the events that calls through it
        /// raise.
        /// </summary>
        public static FirebaseAuthService Instance { get; } = new FirebaseAuthService();

        public event EventHandler<AuthenticationStateChangedEventArgs> AuthenticationStateChanged;

        /// <summary>
        /// Only RefreshTokensFromStorage, TryRefreshTokenAsync and SignOut set this. The login and
        /// register calls leave it unchanged.
        /// </summary>
        public string CurrentIdToken { get; private set; }

        public Task<FirebaseAuthResponse> LoginAsync(string email, string password)
        {
            // returnSecureToken = true asks Firebase to include idToken and refreshToken in the
            // reply.
            return PostAsync<FirebaseAuthResponse>("signInWithPassword", new { email, password, returnSecureToken = true });
        }

        public Task<FirebaseAuthResponse> RegisterAsync(string email, string password)
        {
            return PostAsync<FirebaseAuthResponse>("signUp", new { email, password, returnSecureToken = true });
        }

        public Task<FirebaseAuthResponse> LoginWithGoogleAsync(string googleIdToken, string googleAccessToken)
        {
            // The Google tokens are form-encoded into a string inside the JSON body.
            // Uri.EscapeDataString throws on null, so a missing access token is sent as an empty
            // value.
            var postBody = $"id_token={Uri.EscapeDataString(googleIdToken)}&access_token={Uri.EscapeDataString(googleAccessToken ?? string.Empty)}&providerId=google.com";
            // requestUri is a field signInWithIdp takes. Here it is a fixed loopback address,
            // since the Google tokens travel in postBody.
            return PostAsync<FirebaseAuthResponse>("signInWithIdp", new { postBody, requestUri = "http://localhost", returnSecureToken = true });
        }

        public async Task<FirebaseUserInfo> GetUserInfoAsync(string idToken)
        {
            var reply = await PostAsync<JObject>("lookup", new { idToken });
            // An empty or missing users array gives null instead of an exception.
            return reply["users"]?.First?.ToObject<FirebaseUserInfo>();
        }

        public Task SendEmailVerificationAsync(string idToken)
        {
            // The reply is parsed and discarded. Only a failure matters, and it throws from
            // PostAsync.
            return PostAsync<JObject>("sendOobCode", new { requestType = "VERIFY_EMAIL", idToken });
        }

        public Task SendPasswordResetEmailAsync(string email)
        {
            return PostAsync<JObject>("sendOobCode", new { requestType = "PASSWORD_RESET", email });
        }

        /// <summary>
        /// Takes up the session the views have just stored.
        /// </summary>
        public void RefreshTokensFromStorage()
        {
            TokenProvider.ClearCache();
            CurrentIdToken = SecureStorage.RetrieveToken();
            // An empty store raises no event, so listeners keep their current state.
            if (!string.IsNullOrEmpty(CurrentIdToken))
                OnStateChanged(AuthState.SignedIn, SecureStorage.RetrieveUserEmail());
        }

        /// <summary>
        /// A valid ID token through TokenProvider, refreshed when it is about to expire. False when the session is gone.
        /// </summary>
        public async Task<bool> TryRefreshTokenAsync()
        {
            try
            {
                // Only UnauthorizedAccessException means the session is gone. Any other exception,
                // such as a network error, reaches the caller and leaves CurrentIdToken as it was.
                CurrentIdToken = await _tokenProvider.GetValidTokenAsync();
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                CurrentIdToken = null;
                OnStateChanged(AuthState.SessionExpired, ex.Message);
                return false;
            }
        }

        public void SignOut()
        {
            // Storage, cache and token are all cleared before the event, so handlers already see a
            // signed-out service.
            SecureStorage.ClearAll();
            TokenProvider.ClearCache();
            CurrentIdToken = null;
            OnStateChanged(AuthState.SignedOut, null);
        }

        /// <summary>
        /// Writes email and last_login_at on users/{uid}. A failure is logged only: it never stops a sign-in.
        /// </summary>
        public async Task LogLoginEventAsync(string email, string idToken)
        {
            try
            {
                // ReadJwtToken only parses the token and does not check its signature. The uid is
                // the sub claim, and a malformed token throws into the catch below.
                var uid = new JwtSecurityTokenHandler().ReadJwtToken(idToken).Subject;
                // The updateMask limits the PATCH to these two fields. Without it, Firestore would
                // replace the whole users document.
                var url = AppConfig.ServiceUrl($"https://firestore.googleapis.com/v1/projects/{AppConfig.GetFirebaseProjectId()}/databases/(default)/documents/users/{uid}?updateMask.fieldPaths=email&updateMask.fieldPaths=last_login_at");
                // timestampValue takes RFC 3339 UTC text; here it has millisecond precision and a
                // trailing Z.
                var fields = new JObject
                {
                    ["email"] = new JObject { ["stringValue"] = email },
                    ["last_login_at"] = new JObject { ["timestampValue"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") }
                };
                using var request = new HttpRequestMessage(HttpMethod.Patch, url)
                {
                    Content = new StringContent(new JObject { ["fields"] = fields }.ToString(), Encoding.UTF8, "application/json")
                };
                // The user's own ID token authorizes the write, so Firestore sees the same uid the
                // document path uses.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);
                var response = await _httpClient.SendAsync(request);
                // A rejected write is only logged with its body, keeping the rule that it never
                // stops a sign-in.
                if (!response.IsSuccessStatusCode)
                    Log.Warning("Login event not written. Status: {StatusCode}, Error: {Error}", response.StatusCode, await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Login event not written for {Email}", email);
            }
        }

        private void OnStateChanged(AuthState state, string message)
        {
            Log.Information("Authentication state: {State}", state);
            AuthenticationStateChanged?.Invoke(this, new AuthenticationStateChangedEventArgs(state, message));
        }

        private static async Task<T> PostAsync<T>(string method, object body)
        {
            // The method name follows the colon in AUTH_BASE. For example, "signUp" gives
            // accounts:signUp, with the API key as a query parameter.
            var url = AppConfig.ServiceUrl($"{AUTH_BASE}{method}?key={AppConfig.GetFirebaseApiKey()}");
            using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(url, content);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // Firebase errors have the form {"error":{"message":...}}. Without that message,
                // the status code name is used. A body that is not JSON makes JObject.Parse throw
                // a JsonReaderException instead.
                var message = JObject.Parse(text)["error"]?["message"]?.ToString() ?? response.StatusCode.ToString();
                Log.Warning("Firebase Auth {Method} failed: {Message}", method, message);
                throw new Exception(message);
            }
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}
