using System;
using System.Windows;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using System.Net.Http;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Process-wide cache of one custom token. All fields are static and read or written only under
    /// _lock, so every caller shares the same token and expiry.
    /// </summary>
    public class CustomTokenCache
    {
        private static readonly object _lock = new object();
        private static string _cachedCustomToken = null;
        private static DateTime _tokenExpirationTime = DateTime.MinValue;
        /// <summary>
        /// Set while a fetch is in flight. A second caller that arrives during it gets the cached
        /// token if one exists; otherwise it starts its own fetch.
        /// </summary>
        private static bool _isRefreshing = false;
        /// <summary>
        /// Raised by ClearCache, so a fetch that started before it does not cache its token after it.
        /// </summary>
        private static int _cacheGeneration = 0;
        
        // HTTP client for token requests
        private static readonly HttpClient _httpClient = new HttpClient();
        
        // Cached custom token is refreshed after 45 minutes
        private static readonly TimeSpan TOKEN_LIFETIME = TimeSpan.FromMinutes(45);

        /// <summary>
        /// Get a valid custom token, using cache if available and fresh
        /// </summary>
        public static async Task<string> GetValidCustomTokenAsync()
        {
            // The lock only covers the freshness check. The network fetch runs outside it, so
            // callers never block on the HTTP call while holding the lock.
            lock (_lock)
            {
                // Check if cached token is still valid
                if (!string.IsNullOrEmpty(_cachedCustomToken) && DateTime.UtcNow < _tokenExpirationTime)
                {
                    Log.Information("Using cached custom token (expires in {Minutes} minutes)", 
                        (_tokenExpirationTime - DateTime.UtcNow).TotalMinutes);
                    return _cachedCustomToken;
                }
            }

            // Token is expired or missing, fetch new one
            Log.Information("Custom token cache miss or expired, fetching new token...");
            // Can return null when any precondition or the request fails. Callers must handle a
            // null token.
            return await FetchAndCacheCustomTokenAsync();
        }

        /// <summary>
        /// Pre-fetch custom token in background for faster subsequent access
        /// </summary>
        public static void PreFetchCustomToken()
        {
            // Fire-and-forget. Exceptions are caught and logged here, so a failed prefetch never
            // reaches an unobserved task.
            _ = Task.Run(async () =>
            {
                try
                {
                    Log.Information("Pre-fetching custom token in background...");
                    await FetchAndCacheCustomTokenAsync();
                    Log.Information("Custom token pre-fetch completed successfully");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Custom token pre-fetch failed");
                }
            });
        }

        /// <summary>
        /// Refresh custom token in background after use (for next time)
        /// </summary>
        public static void RefreshTokenInBackground()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Waits one second before fetching, so the refresh is not issued back-to-back
                    // with the fetch that just happened.
                    await Task.Delay(1000); // Small delay to avoid immediate re-fetch
                    Log.Information("Refreshing custom token in background for next use...");
                    await FetchAndCacheCustomTokenAsync();
                    Log.Information("Background custom token refresh completed");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Background custom token refresh failed");
                }
            });
        }

        /// <summary>
        /// Fetch custom token from server and cache it
        /// </summary>
        private static async Task<string> FetchAndCacheCustomTokenAsync()
        {
            int generation;
            lock (_lock)
            {
                generation = _cacheGeneration;
                // With no cached token, the code falls through and sets _isRefreshing again. Two
                // fetches can then run at the same time, and the last one to finish wins the
                // cache.
                if (_isRefreshing)
                {
                    Log.Information("Custom token refresh already in progress, waiting...");
                    // Return cached token if available
                    if (!string.IsNullOrEmpty(_cachedCustomToken))
                    {
                        return _cachedCustomToken;
                    }
                }
                // Always cleared in the finally block, including on the early null returns below.
                _isRefreshing = true;
            }

            try
            {
                // Get current user's ID token
                var app = System.Windows.Application.Current as App;
                var authService = app?.AuthService;
                if (authService == null)
                {
                    Log.Warning("AuthService not available for custom token fetch");
                    return null;
                }

                // Ensure we have a valid ID token
                await authService.TryRefreshTokenAsync();
                if (string.IsNullOrEmpty(authService.CurrentIdToken))
                {
                    Log.Warning("No valid ID token available for custom token fetch");
                    return null;
                }

                string userId = SecureStorage.RetrieveUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    Log.Warning("No user ID available for custom token fetch");
                    return null;
                }

                // The user ID is appended to the query string without encoding, so it must already
                // be URL-safe.
                string requestUrl = GlobalConfigService.GetCustomTokenUrl() + "?userid=" + userId;
                Log.Information("Fetching custom token from: {RequestUrl}", requestUrl);
                using (var request = new HttpRequestMessage(HttpMethod.Get, requestUrl))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authService.CurrentIdToken);
                    var response = await _httpClient.SendAsync(request);
                    var responseContent = await response.Content.ReadAsStringAsync();
                    if (response.IsSuccessStatusCode)
                    {
                        // The response is read dynamically. A missing customToken property gives
                        // null, which the check below turns into a null return.
                        dynamic tokenResponse = JsonConvert.DeserializeObject(responseContent);
                        string customToken = tokenResponse.customToken;
                        if (!string.IsNullOrEmpty(customToken))
                        {
                            lock (_lock)
                            {
                                // The user logged out while this fetch ran: the token is not theirs to keep.
                                if (generation != _cacheGeneration) return null;
                                _cachedCustomToken = customToken;
                                // Expiry is set locally, 45 minutes from when the response
                                // arrives, not from any value in the response. For example, a
                                // token cached at 10:00 UTC is treated as stale from 10:45.
                                _tokenExpirationTime = DateTime.UtcNow.Add(TOKEN_LIFETIME);
                                Log.Information("Custom token cached successfully (expires at {ExpirationTime})", _tokenExpirationTime);
                            }
                            return customToken;
                        }
                        else
                        {
                            Log.Warning("Custom token not found in response: {ResponseContent}", responseContent);
                            return null;
                        }
                    }
                    else
                    {
                        Log.Error("Failed to fetch custom token. Status: {StatusCode}, Content: {Content}", 
                            response.StatusCode, responseContent);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while fetching custom token");
                return null;
            }
            finally
            {
                lock (_lock)
                {
                    _isRefreshing = false;
                }
            }
        }

        /// <summary>
        /// Clear cached token (e.g., on logout)
        /// </summary>
        public static void ClearCache()
        {
            // Clears the token and expiry. A fetch already in flight no longer caches its token
            // after this runs.
            lock (_lock)
            {
                _cacheGeneration++;
                _cachedCustomToken = null;
                _tokenExpirationTime = DateTime.MinValue;
                Log.Information("Custom token cache cleared");
            }
        }
    }
}
