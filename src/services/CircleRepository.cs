/*
 * Keeps a follower, following and recent-kudos summary for one user and publishes it through
 * DataUpdated. InitializeAsync stores the user id, fetches kudos once and then starts a repeating
 * 5-minute timer, while follower and following counts arrive only through OnSocialCountsChanged.
 * Both paths update the three cached counters and call EmitData, which sends all three current
 * values together, so each event carries the latest known value from either source.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json.Linq;
using Serilog;
using lannotix.client.windows.Models;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Circle feature repository for Windows WPF app.
    /// Polls kudos count every 5 minutes.
    /// Social counts (followers/following) are pushed from UserDocumentService.
    /// </summary>
    public class CircleRepository : IDisposable
    {
        /// <summary>
        /// A request longer than 15 seconds ends in an exception, which FetchKudosAndEmitAsync
        /// logs, leaving the previous kudos count.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        private static readonly string API_BASE = AppConfig.ServiceUrl("https://web.example/api/circle");
        /// <summary>
        /// 5 × 60 × 1000 = 300,000 ms between kudos polls.
        /// </summary>
        private const int KUDOS_POLL_INTERVAL_MS = 5 * 60 * 1000; // 5 minutes

        private string? _userId;
        private System.Timers.Timer? _kudosTimer;
        private bool _disposed;

        // Cached social counts from UserDocumentService
        private int _lastFollowers;
        private int _lastFollowing;
        /// <summary>
        /// Set from each fetch that gets a token; a non-success response or a missing data array
        /// sets it to 0.
        /// </summary>
        private int _lastKudos12h;

        public event Action<CircleDisplayData>? DataUpdated;

        public async Task InitializeAsync(string userId)
        {
            _userId = userId;
            Log.Information("CircleRepository: Initializing for user {UserId}", userId);

            // Awaited before the timer starts, so the first poll comes five minutes after this
            // fetch ends.
            await FetchKudosAndEmitAsync();
            StartKudosTimer();
            Log.Information("CircleRepository: Initialized (social counts from UserDocumentService)");
        }

        /// <summary>Push social count update from UserDocumentService.</summary>
        public void OnSocialCountsChanged(int followers, int following)
        {
            // Emits on every call, even when both counts are unchanged.
            _lastFollowers = followers;
            _lastFollowing = following;
            EmitData();
        }

        private void EmitData()
        {
            DataUpdated?.Invoke(new CircleDisplayData
            {
                FollowerCount = _lastFollowers,
                FollowingCount = _lastFollowing,
                Kudos12hCount = _lastKudos12h
            });
        }

        // ══════════════════════════════════════════════════════════════
        // KUDOS
        // ══════════════════════════════════════════════════════════════

        private async Task FetchKudosAndEmitAsync()
        {
            // Without a user id no request is made and nothing is emitted.
            if (string.IsNullOrEmpty(_userId)) return;

            try
            {
                var tokenProvider = new TokenProvider();
                var token = await tokenProvider.GetValidTokenAsync();
                // An empty token ends the poll without emitting, so subscribers keep the last
                // values.
                if (string.IsNullOrEmpty(token)) return;

                // An exception anywhere in the fetch skips this line, leaving the previous count
                // and emitting nothing.
                _lastKudos12h = await FetchKudos12hAsync(token);
                EmitData();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CircleRepository: Error fetching kudos");
            }
        }

        private async Task<int> FetchKudos12hAsync(string token)
        {
            // limit=100 means the 12-hour count can be no higher than the number of items the
            // endpoint returns for that limit.
            string kudosUrl = $"{API_BASE}/kudos/received?limit=100";

            using var request = new HttpRequestMessage(HttpMethod.Get, kudosUrl);
            request.Headers.Add("Authorization", "Bearer " + token);
            request.Headers.Add("User-Agent", "ZallenixApp-Circle/1.0");

            var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("CircleRepository: Kudos API returned {StatusCode}", response.StatusCode);
                return 0;
            }

            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Dates stay strings: parsed to DateTime they would lose their "Z" on the way back to text below.
            var json = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(body, new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
            var dataArray = json["data"] as JArray;
            if (dataArray == null) return 0;

            // Example: at 20:00 UTC the cutoff is 08:00 UTC; an item created at 07:59Z is not
            // counted, one at 08:00Z is.
            var cutoff = DateTime.UtcNow.AddHours(-12);
            return dataArray.Count(k =>
            {
                var createdAt = k["createdAt"]?.ToString();
                if (string.IsNullOrEmpty(createdAt)) return false;
                // RoundtripKind keeps a trailing Z as UTC, so ToUniversalTime leaves it unchanged;
                // a value with an offset is converted to UTC before the comparison. Missing or
                // unparseable dates are not counted.
                if (DateTime.TryParse(createdAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                    return dt.ToUniversalTime() >= cutoff;
                return false;
            });
        }

        private void StartKudosTimer()
        {
            _kudosTimer = new System.Timers.Timer(KUDOS_POLL_INTERVAL_MS);
            _kudosTimer.Elapsed += OnKudosTimerElapsed;
            _kudosTimer.AutoReset = true;
            _kudosTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread; each tick starts a separate fetch task.
        /// </summary>
        private void OnKudosTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try { await FetchKudosAndEmitAsync(); }
                catch (Exception ex) { Log.Error(ex, "CircleRepository: Kudos timer error"); }
            });
        }

        /// <summary>
        /// Stops polling but keeps the cached counts; OnSocialCountsChanged can still emit after
        /// this.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_kudosTimer != null)
            {
                _kudosTimer.Stop();
                _kudosTimer.Elapsed -= OnKudosTimerElapsed;
                _kudosTimer.Dispose();
                _kudosTimer = null;
            }

            Log.Information("CircleRepository: Disposed");
        }
    }
}
