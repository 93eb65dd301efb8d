/*
 * Hands callers a bearer token that stays valid for at least five more minutes. It tries an
 * in-memory copy first, then secure storage, and only then posts the stored refresh token to the
 * configured refresh endpoint. The in-memory token and its timestamp are static, so every instance
 * shares them. A static semaphore lets only one caller at a time run the refresh path. When no new
 * token can be had, the cache is reset and UnauthorizedAccessException is thrown; ClearCache
 * resets the shared cache so the next call goes back to storage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Serilog;
using Newtonsoft.Json;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Provides a valid authentication token, silently refreshing it if needed.
    /// </summary>
    public class TokenProvider
    {
        // Thread-safety for token refresh
        private static readonly System.Threading.SemaphoreSlim _refreshSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        private static string _cachedToken = null; // Cache the token in memory (static for app-wide access)
        /// <summary>
        /// Set to MinValue whenever _cachedToken is cleared, so the one-minute age check in
        /// GetValidTokenAsync fails until a token is cached again.
        /// </summary>
        private static DateTime _tokenCacheTime = DateTime.MinValue; // Cache timestamp
        
        /// <summary>
        /// Creates a configured HttpClient for token operations with proper timeout and error handling
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            // The caller owns the returned client and must dispose it; RefreshIdTokenAsync wraps
            // it in a using block.
            var httpClient = new HttpClient();
            
            // Configure timeout from GlobalConfig service
            try
            {
                // The configured number is taken as seconds; any exception from the lookup drops
                // to the five-second fallback below.
                var tokenConnectTimeout = GlobalConfigService.GetTokenConnectTimeout();
                httpClient.Timeout = TimeSpan.FromSeconds(tokenConnectTimeout);
            }
            catch
            {
                // Fallback to default if service fails
                httpClient.Timeout = TimeSpan.FromSeconds(5);
            }
            
            // Add headers for better compatibility
            httpClient.DefaultRequestHeaders.Add("User-Agent", "ZallenixApp-TokenProvider/1.0");
            
            return httpClient;
        }

        /// <summary>
        /// Returns a token that is not within five minutes of expiry, or throws
        /// UnauthorizedAccessException. The semaphore is taken only when both the memory cache and
        /// storage fail, so the usual path takes no lock. Example: a token cached 30 seconds ago
        /// and expiring in an hour is returned from memory, while one cached 90 seconds ago is
        /// reread from storage.
        /// </summary>
        public async Task<string> GetValidTokenAsync()
        {
            Log.Information("=== TOKEN PROVIDER: Getting valid token ===");
            
            // Check cache first
            if (!string.IsNullOrEmpty(_cachedToken) && 
                DateTime.UtcNow - _tokenCacheTime < TimeSpan.FromMinutes(1) && 
                !IsTokenExpired(_cachedToken))
            {
                Log.Information("Using cached valid token");
                return _cachedToken;
            }
            
            // Check if we have a valid stored token
            var storedToken = SecureStorage.RetrieveToken();
            Log.Information("Retrieved token from storage. Available: {TokenAvailable}", !string.IsNullOrEmpty(storedToken));
            
            if (!string.IsNullOrEmpty(storedToken))
            {
                var isExpired = IsTokenExpired(storedToken);
                Log.Information("Token expiration check: {IsExpired}", isExpired);
                
                if (!isExpired)
                {
                    // A valid stored token also restamps the memory cache, restarting its
                    // one-minute window.
                    _cachedToken = storedToken;
                    _tokenCacheTime = DateTime.UtcNow;
                    Log.Information("Using existing valid token. Token (first 20 chars): {TokenPrefix}...", storedToken.Substring(0, Math.Min(20, storedToken.Length)));
                    return storedToken;
                }
            }

            // Thread-safe token refresh
            await _refreshSemaphore.WaitAsync();
            try
            {
                // Re-check token after acquiring lock (another thread might have refreshed it)
                var refreshedToken = SecureStorage.RetrieveToken();
                // Rechecking storage under the lock lets callers that queued behind a refresh
                // reuse the token it stored, instead of posting their own refresh request.
                if (!string.IsNullOrEmpty(refreshedToken) && !IsTokenExpired(refreshedToken))
                {
                    Log.Information("Token was refreshed by another thread. Using refreshed token.");
                    _cachedToken = refreshedToken;
                    _tokenCacheTime = DateTime.UtcNow;
                    return refreshedToken;
                }

                Log.Information("Token is missing or expired. Attempting to refresh.");

                // Try to refresh the token
                var refreshToken = SecureStorage.RetrieveRefreshToken();
                Log.Information("Refresh token available: {RefreshTokenAvailable}", !string.IsNullOrEmpty(refreshToken));
                
                // Without a refresh token nothing can be renewed, so the cache is reset and the
                // caller must log in again; the finally block still releases the semaphore.
                if (string.IsNullOrEmpty(refreshToken))
                {
                    Log.Error("Refresh token is missing. User needs to re-authenticate.");
                    _cachedToken = null;
                    _tokenCacheTime = DateTime.MinValue;
                    throw new UnauthorizedAccessException("Session expired. Please log in again.");
                }

                // Returns null on a non-success status or any exception instead of throwing, so
                // both cases fall through to the failure branch below.
                var newToken = await RefreshIdTokenAsync(refreshToken);

                if (!string.IsNullOrEmpty(newToken))
                {
                    SecureStorage.StoreToken(newToken);
                    _cachedToken = newToken;
                    _tokenCacheTime = DateTime.UtcNow;
                    Log.Information("Token refreshed successfully. New token (first 20 chars): {TokenPrefix}...", newToken.Substring(0, Math.Min(20, newToken.Length)));
                    return newToken;
                }

                // Storage is wiped only when remember-me is off; otherwise the refresh token
                // stays, and a later call tries it again.
                Log.Error("Failed to refresh token. User needs to re-authenticate.");
                _cachedToken = null;
                _tokenCacheTime = DateTime.MinValue;
            
                // Only clear credentials if Remember Me is disabled
                // If Remember Me is enabled, keep the refresh token so it can be used later
                if (!SecureStorage.GetRememberMe())
                {
                    Log.Information("Remember Me is disabled. Clearing credentials after failed refresh.");
                    SecureStorage.ClearAll();
                }
                else
                {
                    Log.Information("Remember Me is enabled. Keeping refresh token for future attempts.");
                }
                
                throw new UnauthorizedAccessException("Session expired. Please log in again.");
            }
            finally
            {
                // Runs on every exit, including both throws, so a failed refresh does not leave
                // later callers waiting on the semaphore.
                _refreshSemaphore.Release();
            }
        }

        /// <summary>
        /// Treats a token as expired when its exp claim falls within five minutes of now. Example:
        /// exp at 10:03 UTC checked at 10:00 gives 10:03 &lt; 10:05, so it returns true. An
        /// unreadable token, or a missing or non-numeric exp, also counts as expired, which sends
        /// GetValidTokenAsync to the refresh path.
        /// </summary>
        private bool IsTokenExpired(string token)
        {
            try
            {
                var handler = new JwtSecurityTokenHandler();
                var jwtToken = handler.ReadJwtToken(token);
                var expClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "exp")?.Value;

                if (long.TryParse(expClaim, out long exp))
                {
                    var expirationDateTime = DateTimeOffset.FromUnixTimeSeconds(exp);
                    
                    // Refresh if the token is expiring in less than 5 minutes
                    return expirationDateTime < DateTimeOffset.UtcNow.AddMinutes(5);
                }
                
                Log.Warning("Unable to parse 'exp' claim from token. Assuming expired.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while checking token expiration.");
                return true; // Assume expired on error
            }
        }

        /// <summary>
        /// Posts a form-encoded refresh_token grant to the configured URL, with the API key as a
        /// query parameter. On success it stores the returned id_token and refresh_token and
        /// returns the ID token; otherwise it logs the status and body and returns null.
        /// </summary>
        private async Task<string> RefreshIdTokenAsync(string refreshToken)
        {
            var tokenRefreshUrl = GlobalConfigService.GetTokenRefreshUrl();
            var apiKey = AppConfig.GetFirebaseApiKey();
            var url = $"{tokenRefreshUrl}?key={apiKey}";
            
            var postData = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                new KeyValuePair<string, string>("refresh_token", refreshToken)
            });

            try
            {
                using (var httpClient = CreateHttpClient())
                {
                    var response = await httpClient.PostAsync(url, postData);
                    var content = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        dynamic json = JsonConvert.DeserializeObject(content);
                        string newIdToken = json.id_token;
                        string newRefreshToken = json.refresh_token;

                        // Store both tokens
                        SecureStorage.StoreToken(newIdToken);
                        SecureStorage.StoreRefreshToken(newRefreshToken);
                        
                        Log.Information("Successfully refreshed ID token.");
                        return newIdToken;
                    }
                    else
                    {
                        Log.Error($"Failed to refresh token. Status Code: {response.StatusCode}. Response: {content}");
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception occurred while refreshing token.");
                return null;
            }
        }
        
        /// <summary>
        /// Clears the cached token, forcing a fresh token retrieval on next request
        /// </summary>
        public static void ClearCache()
        {
            // Only the memory copy is reset; storage is untouched, so the next GetValidTokenAsync
            // call reads the token from SecureStorage again.
            _cachedToken = null;
            _tokenCacheTime = DateTime.MinValue;
            Log.Information("TokenProvider cache cleared");
        }
    }
}
