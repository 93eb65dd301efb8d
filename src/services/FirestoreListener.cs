/*
 * Follows one Firestore document over the REST API and raises DocumentChanged with the document's
 * "fields" object. StartAsync awaits one GET so the current state is delivered first, then runs a
 * background loop that opens the documents:listen stream, reads it line by line and extracts the
 * newest documentChange from the accumulated text. Once the stream method ends for any reason
 * other than cancellation (an error, end of stream or the 50-minute limit), the loop switches to
 * polling the document every 30 seconds until cancelled. The initial fetch, the stream and the
 * polls share _lastDocument, so content equal to the last delivery raises no event. Dispose
 * cancels the shared token, which ends both modes.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lannotix.client.windows.Services
{
    [Obsolete("Use FirestoreListenerV2 which uses native SDK gRPC streaming. Kept as fallback.")]
    public class FirestoreListener : IDisposable
    {
        private static readonly string FIRESTORE_BASE = AppConfig.ServiceUrl($"https://firestore.googleapis.com/v1/projects/{AppConfig.GetFirebaseProjectId()}/databases/(default)/documents");
        private static readonly string LISTEN_URL = AppConfig.ServiceUrl($"https://firestore.googleapis.com/v1/projects/{AppConfig.GetFirebaseProjectId()}/databases/(default)/documents:listen");
        private static readonly string DATABASE_PATH = $"projects/{AppConfig.GetFirebaseProjectId()}/databases/(default)";
        private const int RECONNECT_DELAY_MS = 5000;
        private const int POLL_FALLBACK_MS = 30000;
        /// <summary>
        /// 3,000,000 ms is 50 minutes; StreamListenAsync compares the stream's age with it before
        /// reading each line.
        /// </summary>
        private const int TOKEN_REFRESH_MS = 3000000; // 50 min

        private readonly string _documentPath;
        private readonly string _label;
        /// <summary>
        /// There is no timeout here because the listen response stays open indefinitely; only the
        /// cancellation token ends it. Polls and the initial fetch use the 15-second client
        /// instead.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly HttpClient _pollClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private CancellationTokenSource _cts;
        private bool _disposed;
        /// <summary>
        /// Holds the last fields delivered. They are compared with JToken.DeepEquals, so identical
        /// content seen again raises no event.
        /// </summary>
        private JObject _lastDocument;

        public event Action<JObject> DocumentChanged;

        public FirestoreListener(string collectionAndDocId, string label)
        {
            _documentPath = collectionAndDocId;
            _label = label;
        }

        public async Task StartAsync()
        {
            _cts = new CancellationTokenSource();
            // This is awaited, so on success the first DocumentChanged fires before StartAsync
            // returns. The loop below is not awaited and reports its own failures to the log.
            await FetchOnceAsync();
            _ = Task.Run(() => ListenLoopAsync(_cts.Token));
        }

        private async Task FetchOnceAsync()
        {
            try
            {
                var tokenProvider = new TokenProvider();
                string token = await tokenProvider.GetValidTokenAsync();
                // Without a token no event is raised here; the stream attempt will then throw and
                // the loop moves to polling.
                if (string.IsNullOrEmpty(token)) return;

                string url = FIRESTORE_BASE + "/" + _documentPath;
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Add("Authorization", "Bearer " + token);
                    request.Headers.Add("User-Agent", "ZallenixApp-" + _label + "/1.0");

                    var response = await _pollClient.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        Log.Warning("FirestoreListener[{Label}]: Initial fetch returned {Status}", _label, response.StatusCode);
                        return;
                    }

                    var content = await response.Content.ReadAsStringAsync();
                    var doc = JObject.Parse(content);
                    var fields = doc["fields"] as JObject;
                    _lastDocument = fields;
                    // Raised even when the response has no "fields" object, in which case
                    // subscribers receive null.
                    DocumentChanged?.Invoke(fields);
                    Log.Information("FirestoreListener[{Label}]: Initial fetch successful", _label);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "FirestoreListener[{Label}]: Initial fetch error", _label);
            }
        }

        private async Task ListenLoopAsync(CancellationToken ct)
        {
            try
            {
                // Only cancellation skips polling. A normal return from the stream falls through
                // to PollFallbackAsync as well, which exits at once if the token was cancelled.
                await StreamListenAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Warning("FirestoreListener[{Label}]: Stream unavailable ({Message}), using poll mode", _label, ex.Message);
            }

            // Use periodic REST polling instead
            await PollFallbackAsync(ct);
        }

        private async Task StreamListenAsync(CancellationToken ct)
        {
            var tokenProvider = new TokenProvider();
            string token = await tokenProvider.GetValidTokenAsync();
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("No auth token available");

            // For a _documentPath of "users/abc" this gives
            // "projects/{project}/databases/(default)/documents/users/abc", the full resource name
            // the listen target needs.
            string fullDocPath = DATABASE_PATH + "/documents/" + _documentPath;

            // Adds one target, with id 1, listening to that single document.
            var body = new JObject
            {
                ["database"] = DATABASE_PATH,
                ["addTarget"] = new JObject
                {
                    ["documents"] = new JObject
                    {
                        ["documents"] = new JArray(fullDocPath)
                    },
                    ["targetId"] = 1
                }
            };

            Log.Debug("FirestoreListener[{Label}]: Stream request body: {Body}", _label, body.ToString(Formatting.None));

            using var request = new HttpRequestMessage(HttpMethod.Post, LISTEN_URL);
            request.Headers.Add("Authorization", "Bearer " + token);
            request.Headers.Add("User-Agent", "ZallenixApp-" + _label + "/1.0");
            request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");

            // ResponseHeadersRead returns once the headers arrive, so the body can be read as a
            // stream while the server keeps it open.
            using (HttpResponseMessage response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // A non-success status throws, which ListenLoopAsync catches and answers by
                // switching to polling.
                response.EnsureSuccessStatusCode();
                Log.Information("FirestoreListener[{Label}]: Stream connected", _label);

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    DateTime streamStart = DateTime.UtcNow;
                    StringBuilder buffer = new StringBuilder();

                    while (!reader.EndOfStream && !ct.IsCancellationRequested)
                    {
                        // Token refresh timeout check
                        if ((DateTime.UtcNow - streamStart).TotalMilliseconds > TOKEN_REFRESH_MS)
                        {
                            Log.Information("FirestoreListener[{Label}]: Token refresh needed, reconnecting", _label);
                            return;
                        }

                        // The age check runs only between lines, since ReadLineAsync waits for the
                        // next one. Cancellation throws out of this wait.
                        string line = await reader.ReadLineAsync(ct);
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        // Lines accumulate until they parse as a change, because one JSON message
                        // may span several lines. The buffer is cleared only after a successful
                        // extraction; what follows continues the stream's array after a comma, so
                        // that comma is read as the array's opening again.
                        buffer.Append(line);
                        string chunk = buffer.ToString().Trim();
                        // For example, a chunk ",{...}" becomes "[{...}", which
                        // TryExtractDocumentChange closes with "]" before parsing.
                        if (chunk.StartsWith(",")) chunk = "[" + chunk.Substring(1);

                        // On failure the buffer keeps its text and the next line is appended to
                        // it.
                        if (TryExtractDocumentChange(chunk, out JObject updatedFields))
                        {
                            if (updatedFields != null && !JToken.DeepEquals(updatedFields, _lastDocument))
                            {
                                _lastDocument = updatedFields;
                                DocumentChanged?.Invoke(updatedFields);
                                Log.Debug("FirestoreListener[{Label}]: Document updated via stream", _label);
                            }
                            // The buffer is cleared after any successful extraction, including one
                            // whose fields match the last delivery.
                            buffer.Clear();
                        }
                    }
                }
            }
        }

        private static bool TryExtractDocumentChange(string chunk, out JObject fields)
        {
            fields = null;
            try
            {
                // Text without this word is never parsed, so such chunks stay in the buffer until
                // later lines complete a change.
                if (!chunk.Contains("documentChange")) return false;

                // Handle array or individual objects
                JToken parsed;
                if (chunk.StartsWith("["))
                {
                    // Closes an open array: "[{a},{b}," loses its trailing comma and becomes
                    // "[{a},{b}]". A parse failure returns false so more lines can be appended.
                    string trimmed = chunk.EndsWith("]") ? chunk : chunk.TrimEnd(',', ' ') + "]";
                    try { parsed = JArray.Parse(trimmed); } catch { return false; }
                }
                else
                {
                    try { parsed = JObject.Parse(chunk); } catch { return false; }
                }

                if (parsed is JArray arr)
                {
                    // Scans from the end so the newest documentChange in the parsed text wins;
                    // earlier changes in the same chunk raise no event.
                    for (int i = arr.Count - 1; i >= 0; i--)
                    {
                        var docFields = arr[i]?["documentChange"]?["document"]?["fields"] as JObject;
                        if (docFields != null) { fields = docFields; return true; }
                    }
                }
                else if (parsed is JObject singleObj)
                {
                    var docFields = singleObj["documentChange"]?["document"]?["fields"] as JObject;
                    if (docFields != null) { fields = docFields; return true; }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private async Task PollFallbackAsync(CancellationToken ct)
        {
            Log.Information("FirestoreListener[{Label}]: Entering poll mode (every {Interval}s, indefinite)", _label, POLL_FALLBACK_MS / 1000);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first poll happens 30 seconds after polling
                    // starts.
                    await Task.Delay(POLL_FALLBACK_MS, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                try
                {
                    var tokenProvider = new TokenProvider();
                    string token = await tokenProvider.GetValidTokenAsync();
                    // A missing token or a failed status skips this round; the next try comes
                    // after another interval.
                    if (string.IsNullOrEmpty(token)) continue;

                    string url = FIRESTORE_BASE + "/" + _documentPath;
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Add("Authorization", "Bearer " + token);
                        request.Headers.Add("User-Agent", "ZallenixApp-" + _label + "/1.0");

                        var response = await _pollClient.SendAsync(request, ct);
                        if (!response.IsSuccessStatusCode) continue;

                        var content = await response.Content.ReadAsStringAsync();
                        var doc = JObject.Parse(content);
                        var fields = doc["fields"] as JObject;

                        // Unlike the initial fetch, a response without "fields" raises no event.
                        if (fields != null && !JToken.DeepEquals(fields, _lastDocument))
                        {
                            _lastDocument = fields;
                            DocumentChanged?.Invoke(fields);
                            Log.Debug("FirestoreListener[{Label}]: Document updated via poll", _label);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation ends the loop. A _pollClient timeout also throws a cancellation
                    // exception, but with the token not cancelled it falls to the handler below,
                    // is logged, and polling continues.
                    break;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "FirestoreListener[{Label}]: Poll error", _label);
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Cancelling stops the stream read or the poll delay. Dispose does not wait for the
            // loop to finish, and subscribers stay attached.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            Log.Information("FirestoreListener[{Label}]: Disposed", _label);
        }
    }
}
