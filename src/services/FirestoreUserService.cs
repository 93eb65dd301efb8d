/*
 * Fetches a user's Firestore document over the REST API and flattens it into a UserDocument.
 * GetCurrentUserDisplayNameAsync reads the stored user ID and passes it to GetUserDocumentAsync.
 * That method gets a refreshed ID token from FirebaseAuthService, sends an authenticated GET
 * through one shared HttpClient, and deserializes the JSON into the private nested types. Those
 * types mirror Firestore's typed-value wrapping, where each field is an object holding a key such
 * as stringValue or timestampValue. Failures are logged and returned as null instead of thrown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Serilog;
using Newtonsoft.Json;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Service for managing Firestore user documents using REST API with authentication
    /// </summary>
    public static class FirestoreUserService
    {
        /// <summary>
        /// One HttpClient serves every call; the token is set on each HttpRequestMessage rather
        /// than on the client's default headers, so concurrent requests carrying different tokens
        /// do not share header state.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Retrieves user document from Firestore with authentication
        /// </summary>
        /// <param name="userId">Firebase user UID</param>
        /// <returns>User document data or null if not found/error</returns>
        public static async Task<UserDocument?> GetUserDocumentAsync(string userId)
        {
            try
            {
                // Rejects a missing ID before any token refresh or network work is attempted.
                if (string.IsNullOrEmpty(userId))
                {
                    Log.Warning("User ID is null or empty, cannot fetch user document");
                    return null;
                }

                // Check if we have auth service
                var authService = lannotix.client.windows.services.FirebaseAuthService.Instance;
                if (authService == null)
                {
                    Log.Warning("FirebaseAuthService instance is null");
                    return null;
                }

                // Try to refresh token if needed
                if (!await authService.TryRefreshTokenAsync() || string.IsNullOrEmpty(authService.CurrentIdToken))
                {
                    // Reached when the refresh reports failure or leaves no token; because of the
                    // short-circuit, CurrentIdToken is only inspected after a successful refresh.
                    Log.Warning("No valid ID token available for Firestore user document access");
                    return null;
                }

                var projectId = AppConfig.GetFirebaseProjectId();
                // The path addresses one document in the users collection keyed by the user ID;
                // for example, project "p" and user "u1" give
                // .../projects/p/databases/(default)/documents/users/u1 before
                // AppConfig.ServiceUrl is applied.
                var url = AppConfig.ServiceUrl($"https://firestore.googleapis.com/v1/projects/{projectId}/databases/(default)/documents/users/{userId}");

                Log.Information("Fetching user document from Firestore: {UserId}", userId);

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // The Firebase ID token is sent as a Bearer token, so the request is made as the
                // signed-in user rather than with service credentials.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authService.CurrentIdToken);

                var response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var responseText = await response.Content.ReadAsStringAsync();
                    Log.Debug("Firestore user document response: {Response}", responseText);

                    // The expected shape is {"fields":{"email":{"stringValue":"..."}, ...}}, with
                    // each field wrapped in an object named after its Firestore type.
                    var firestoreDocument = JsonConvert.DeserializeObject<FirestoreDocumentResponse>(responseText);
                    
                    if (firestoreDocument?.Fields != null)
                    {
                        // A field absent from the JSON keeps its initialized empty wrapper, so the
                        // ?? fallbacks produce empty strings instead of nulls.
                        var userDocument = new UserDocument
                        {
                            DisplayName = firestoreDocument.Fields.DisplayName?.StringValue ?? string.Empty,
                            Email = firestoreDocument.Fields.Email?.StringValue ?? string.Empty,
                        };

                        // Parse timestamps if they exist
                        if (!string.IsNullOrEmpty(firestoreDocument.Fields.CreatedAt?.TimestampValue))
                        {
                            // TryParse uses the current culture and converts a trailing Z offset
                            // to local time; an unparsable value leaves CreatedAt at
                            // DateTime.MinValue.
                            if (DateTime.TryParse(firestoreDocument.Fields.CreatedAt.TimestampValue, out var createdAt))
                            {
                                userDocument.CreatedAt = createdAt;
                            }
                        }

                        if (!string.IsNullOrEmpty(firestoreDocument.Fields.LastLoginAt?.TimestampValue))
                        {
                            if (DateTime.TryParse(firestoreDocument.Fields.LastLoginAt.TimestampValue, out var lastLoginAt))
                            {
                                userDocument.LastLoginAt = lastLoginAt;
                            }
                        }

                        Log.Information("Successfully fetched user document. DisplayName: {DisplayName}, Email: {Email}", 
                            userDocument.DisplayName, userDocument.Email);
                        return userDocument;
                    }
                    else
                    {
                        Log.Warning("Firestore user document response has no fields");
                        return null;
                    }
                }
                else
                {
                    // A 404 counts as an expected "no document" result and is logged without
                    // reading the body; any other status reads the body into the warning.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        Log.Information("User document not found in Firestore for user: {UserId}", userId);
                    }
                    else
                    {
                        var errorResponse = await response.Content.ReadAsStringAsync();
                        Log.Warning("Failed to fetch user document from Firestore. Status: {StatusCode}, Error: {Error}", 
                            response.StatusCode, errorResponse);
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Catches network, deserialization and token-refresh exceptions alike, so callers
                // only ever need a null check.
                Log.Error(ex, "Error fetching user document from Firestore for user: {UserId}", userId);
                return null;
            }
        }

        /// <summary>
        /// Gets the current user's display name from Firestore using stored user ID
        /// </summary>
        /// <returns>Display name or null if not found</returns>
        public static async Task<string?> GetCurrentUserDisplayNameAsync()
        {
            try
            {
                // The user ID comes from SecureStorage, while the token used for the request comes
                // from FirebaseAuthService.
                var userId = SecureStorage.RetrieveUserId();
                if (string.IsNullOrEmpty(userId))
                {
                    Log.Warning("No user ID found in secure storage");
                    return null;
                }

                var userDocument = await GetUserDocumentAsync(userId);
                // Yields null when the fetch failed, but an empty string when the document exists
                // without a display name, since DisplayName is never null.
                return userDocument?.DisplayName;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting current user display name");
                return null;
            }
        }

        /// <summary>
        /// User document model matching Firestore structure
        /// </summary>
        public class UserDocument
        {
            public string DisplayName { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            /// <summary>
            /// Both timestamps stay at DateTime.MinValue when the field is missing or fails to
            /// parse.
            /// </summary>
            public DateTime CreatedAt { get; set; }
            public DateTime LastLoginAt { get; set; }
        }

        /// <summary>
        /// Response model for Firestore REST API document
        /// </summary>
        private class FirestoreDocumentResponse
        {
            public string Name { get; set; } = string.Empty;
            public DateTime CreateTime { get; set; }
            public DateTime UpdateTime { get; set; }
            public FirestoreFields Fields { get; set; } = new();
        }

        /// <summary>
        /// Firestore fields container
        /// </summary>
        private class FirestoreFields
        {
            /// <summary>
            /// These JsonProperty names are the snake_case keys stored in the Firestore document;
            /// renaming a key there requires changing the matching attribute here.
            /// </summary>
            [JsonProperty("display_name")]
            public FirestoreStringValue DisplayName { get; set; } = new();

            [JsonProperty("email")]
            public FirestoreStringValue Email { get; set; } = new();

            [JsonProperty("created_at")]
            public FirestoreTimestampValue CreatedAt { get; set; } = new();

            [JsonProperty("last_login_at")]
            public FirestoreTimestampValue LastLoginAt { get; set; } = new();
        }

        /// <summary>
        /// Firestore string value wrapper
        /// </summary>
        private class FirestoreStringValue
        {
            /// <summary>
            /// Only the stringValue key is read, so a field stored under another Firestore type
            /// leaves StringValue empty.
            /// </summary>
            [JsonProperty("stringValue")]
            public string StringValue { get; set; } = string.Empty;
        }

        /// <summary>
        /// Firestore timestamp value wrapper
        /// </summary>
        private class FirestoreTimestampValue
        {
            /// <summary>
            /// The timestamp arrives as text and is parsed later by GetUserDocumentAsync, so a
            /// malformed value is dropped there instead of failing deserialization.
            /// </summary>
            [JsonProperty("timestampValue")]
            public string TimestampValue { get; set; } = string.Empty;
        }
    }
}
