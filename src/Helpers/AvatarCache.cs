/*
 * Loads coach and commitment avatar images. AvatarCache reads the coach's Firestore document over
 * REST with a valid bearer token and takes fields.avatar.stringValue as an image URL.
 * CommitmentAvatarCache then downloads that URL once, using a shared HttpClient with a 15-second
 * timeout, and decodes it into a frozen BitmapImage. Both caches are concurrent dictionaries keyed
 * by coach id or URL. Only successes are stored, so a missing or failed avatar is fetched again on
 * the next call.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using lannotix.client.windows.Services;
using Newtonsoft.Json.Linq;
using Serilog;

namespace lannotix.client.windows.Helpers
{
    /// <summary>
    /// Coach avatars by coach id: the image at the coaches/{id} document's "avatar" URL. Null when there is none.
    /// </summary>
    public static class AvatarCache
    {
        private static readonly ConcurrentDictionary<string, ImageSource> _avatars = new();

        public static async Task<ImageSource> GetAvatarAsync(string coachId)
        {
            if (string.IsNullOrEmpty(coachId)) return null;
            if (_avatars.TryGetValue(coachId, out var cached)) return cached;
            try
            {
                // ConfigureAwait(false) lets the continuations run off the UI thread. That is
                // acceptable here because the image returned is frozen.
                var token = await new TokenProvider().GetValidTokenAsync().ConfigureAwait(false);
                var url = AppConfig.ServiceUrl("https://firestore.googleapis.com/v1/projects/"
                    + AppConfig.GetFirebaseProjectId() + "/databases/(default)/documents/coaches/" + Uri.EscapeDataString(coachId));
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", "Bearer " + token);
                using var response = await CommitmentAvatarCache.Http.SendAsync(request).ConfigureAwait(false);
                // A non-success status such as 404 gives null and is not cached.
                if (!response.IsSuccessStatusCode) return null;
                var doc = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // The null-conditional chain yields null when any level is missing, and
                // GetAvatarAsync returns null for a null or empty URL.
                var image = await CommitmentAvatarCache.GetAvatarAsync(doc["fields"]?["avatar"]?["stringValue"]?.ToString()).ConfigureAwait(false);
                if (image != null) _avatars[coachId] = image;
                return image;
            }
            catch (Exception ex)
            {
                Log.Debug("AvatarCache: No avatar for coach {CoachId}: {Message}", coachId, ex.Message);
                return null;
            }
        }
    }

    /// <summary>Images by URL (commitment avatars, and the coach avatars above), frozen for any thread.</summary>
    public static class CommitmentAvatarCache
    {
        /// <summary>
        /// Internal so AvatarCache can reuse it for the document request. The 15-second timeout
        /// applies to both calls.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly ConcurrentDictionary<string, ImageSource> _images = new();

        public static async Task<ImageSource> GetAvatarAsync(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (_images.TryGetValue(url, out var cached)) return cached;
            try
            {
                var bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
                // afterwards. Freeze makes the image usable from any thread.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(bytes);
                bitmap.EndInit();
                bitmap.Freeze();
                _images[url] = bitmap;
                return bitmap;
            }
            catch (Exception ex)
            {
                Log.Debug("CommitmentAvatarCache: No image at {Url}: {Message}", url, ex.Message);
                return null;
            }
        }
    }
}
