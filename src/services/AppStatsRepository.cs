/*
 * Fetches per-app usage statistics for a chosen time range over HTTP, caches the raw items per
 * range, and turns them into display state that goes out through DataUpdated. InitializeAsync must
 * run first: it stores the user id, subscribes to rule refreshes, does one loading fetch and then
 * starts a 30-minute timer. Range changes, manual refresh, timer ticks, mode changes and rule
 * refreshes all lead into FetchDataAsync or BuildAndEmitState, which share the two range-keyed
 * dictionaries under _lock. EmitState drops any state whose range is no longer current, so a late
 * fetch cannot replace the visible range. After a successful fetch, icons load in the background
 * and the state is rebuilt once any icon arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json.Linq;
using Serilog;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services.Rtra;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Windows AppStats repository — fetches app usage stats from the REST API.
    /// </summary>
    public class AppStatsRepository : IDisposable
    {
        private static readonly string API_URL = AppConfig.ServiceUrl("https://functions.example/getAppStatsFunction");
        private const string CLIENT_ID = "lannotix.client.windows";
        /// <summary>
        /// Throttle window for non-loading fetches: a background fetch of a range fetched under 60
        /// seconds ago is skipped, and ChangeTimeRangeAsync starts a background refresh only once
        /// more than 60 seconds have passed.
        /// </summary>
        private const int MIN_FETCH_INTERVAL_SECONDS = 60;
        /// <summary>
        /// 30 × 60 × 1000 = 1,800,000 ms between timer ticks.
        /// </summary>
        private const int REFRESH_INTERVAL_MS = 30 * 60 * 1000; // 30 minutes
        private const int TOP_APPS_COUNT = 10;

        /// <summary>
        /// One client shared by every instance; headers are set per request on each
        /// HttpRequestMessage, not on the client.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Guards both range-keyed dictionaries; Monitor locks are reentrant, so BuildAndEmitState
        /// can take it again while SetUserMode holds it on the same thread.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Raw items per range; an empty list means a fetch succeeded with no data, which differs
        /// from a missing key (never fetched successfully).
        /// </summary>
        private readonly Dictionary<TimeRange, List<AppStatItem>> _cachedApiData = new();
        /// <summary>
        /// UTC time of the last successful fetch per range; error paths never set it, so a range
        /// whose fetch failed is not throttled on its next attempt.
        /// </summary>
        private readonly Dictionary<TimeRange, DateTime> _lastFetchTime = new();

        private string _userId;
        private string _userMode = "";
        private System.Timers.Timer _refreshTimer;
        private bool _disposed;
        /// <summary>
        /// Holds the enum's default until ChangeTimeRangeAsync sets it; it is read and written
        /// outside _lock.
        /// </summary>
        private TimeRange _currentTimeRange;

        private FocusRulesRepository _focusRulesRepo;
        /// <summary>
        /// Kept so Dispose removes the same delegate instance that was added.
        /// </summary>
        private Action _rulesRefreshedHandler;

        /// <summary>
        /// Fires when state changes. Always invoked on a background thread.
        /// Subscribers must marshal to UI thread.
        /// </summary>
        public event Action<AppStatsDisplayData> DataUpdated;

        /// <summary>
        /// Initialize with a user ID and start periodic refresh.
        /// </summary>
        public async Task InitializeAsync(string userId, FocusRulesRepository focusRulesRepo)
        {
            _userId = userId;
            _focusRulesRepo = focusRulesRepo;

            // Without a rules repository nothing subscribes, and BuildAndEmitState gives every app
            // ImpactType.Unknown.
            if (_focusRulesRepo != null)
            {
                _rulesRefreshedHandler = OnRulesRefreshed;
                _focusRulesRepo.RulesRefreshed += _rulesRefreshedHandler;
            }

            // showLoading true skips the throttle and emits a loading state first; awaiting it
            // means the first timer tick comes 30 minutes after this fetch ends.
            await FetchDataAsync(_currentTimeRange, showLoading: true);

            // Start periodic refresh timer
            _refreshTimer = new System.Timers.Timer(REFRESH_INTERVAL_MS);
            _refreshTimer.Elapsed += OnRefreshTimerElapsed;
            _refreshTimer.AutoReset = true;
            _refreshTimer.Start();

            Log.Information("AppStats: Repository initialized for user {UserId}", userId);
        }

        /// <summary>
        /// Set the current user mode for rule matching (e.g. "Default", "Work").
        /// </summary>
        public void SetUserMode(string mode)
        {
            // An unchanged mode returns without emitting anything.
            if (_userMode == mode) return;
            _userMode = mode;

            // Re-emit with cached data (recalculates impact types for new mode)
            lock (_lock)
            {
                // Rebuilds only for a range that has a cache entry, even an empty one; DataUpdated
                // handlers then run while _lock is held.
                if (_cachedApiData.ContainsKey(_currentTimeRange))
                {
                    BuildAndEmitState(_currentTimeRange);
                }
            }
        }

        /// <summary>
        /// Switch to a different time range. Emits cached data instantly, triggers fetch if needed.
        /// </summary>
        public async Task ChangeTimeRangeAsync(TimeRange range)
        {
            // This is set before any await, so from here on events of fetches still running for
            // the old range are dropped instead of being shown under the new one.
            _currentTimeRange = range;

            bool hasCache;
            bool needsFetch;
            lock (_lock)
            {
                hasCache = _cachedApiData.ContainsKey(range);
                // Example: last fetch 45 seconds ago gives 45 > 60 false, so cached data is shown
                // with no refresh; at 61 seconds a background refresh starts.
                needsFetch = !_lastFetchTime.TryGetValue(range, out var lastFetch) ||
                             (DateTime.UtcNow - lastFetch).TotalSeconds > MIN_FETCH_INTERVAL_SECONDS;
            }

            if (hasCache)
            {
                // Cached data is emitted at once, before any network work.
                BuildAndEmitState(range);

                if (needsFetch)
                {
                    // Not awaited; showLoading false means a failure keeps the cached view instead
                    // of showing an error, and FetchDataAsync applies its own throttle check
                    // again.
                    _ = Task.Run(async () =>
                    {
                        try { await FetchDataAsync(range, showLoading: false); }
                        catch (Exception ex) { Log.Warning(ex, "AppStats: Background refresh failed for {Range}", range); }
                    });
                }
            }
            else
            {
                // With no cache the caller waits for a loading fetch, which ends in a success,
                // empty or error state.
                await FetchDataAsync(range, showLoading: true);
            }
        }

        /// <summary>
        /// Force a fresh fetch from the API, bypassing throttle.
        /// </summary>
        public async Task ManualRefreshAsync()
        {
            // showLoading true skips the throttle in FetchDataAsync, so this fetches even seconds
            // after the last one.
            await FetchDataAsync(_currentTimeRange, showLoading: true);
        }

        // ══════════════════════════════════════════════════════════════
        // INTERNAL
        // ══════════════════════════════════════════════════════════════

        private async Task FetchDataAsync(TimeRange range, bool showLoading)
        {
            // Failures below become a message passed to HandleFetchError, which decides whether an
            // error state is shown.
            try
            {
                // Only background fetches are throttled. Example: last fetch 45 seconds ago gives
                // elapsed 45 < 60, so it returns without emitting anything.
                if (!showLoading)
                {
                    lock (_lock)
                    {
                        if (_lastFetchTime.TryGetValue(range, out var lastTime))
                        {
                            var elapsed = (DateTime.UtcNow - lastTime).TotalSeconds;
                            if (elapsed < MIN_FETCH_INTERVAL_SECONDS)
                            {
                                Log.Debug("AppStats: Throttled fetch for {Range}", range);
                                return;
                            }
                        }
                    }
                }

                if (showLoading)
                {
                    // Emitted before the request, so the UI shows loading while the token and
                    // response are awaited.
                    EmitState(FocusImpactState.CreateLoading(), range);
                }

                // Window ends at local now and starts GetDays() days earlier; if GetDays returns
                // 7, from is exactly seven days before now to the second. Both are formatted
                // without a time zone.
                int days = range.GetDays();
                var now = DateTime.Now;
                var fromDate = now.AddDays(-days);
                string toStr = now.ToString("yyyy-MM-dd HH:mm:ss");
                string fromStr = fromDate.ToString("yyyy-MM-dd HH:mm:ss");

                // Every variable part is URL-escaped; a null user id is sent as an empty userid
                // value.
                string url = $"{API_URL}" +
                    $"?userid={Uri.EscapeDataString(_userId ?? "")}" +
                    $"&from={Uri.EscapeDataString(fromStr)}" +
                    $"&to={Uri.EscapeDataString(toStr)}" +
                    $"&topAppsCount={TOP_APPS_COUNT}" +
                    $"&client={Uri.EscapeDataString(CLIENT_ID)}" +
                    $"&dateGrouped=false";

                // A new TokenProvider is created on each fetch.
                var tokenProvider = new TokenProvider();
                var token = await tokenProvider.GetValidTokenAsync();

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", "Bearer " + token);
                request.Headers.Add("User-Agent", "ZallenixApp-AppStats/1.0");

                Log.Information("AppStats: Fetching data for {Range} ({From} to {To})",
                    range, fromStr, toStr);

                // ConfigureAwait(false) lets the rest of the method, including DataUpdated raised
                // from it, continue on a thread-pool thread.
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

                // A non-success status ends the fetch without touching the cache or its timestamp.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("AppStats: API returned {StatusCode}", response.StatusCode);
                    HandleFetchError($"Server error ({(int)response.StatusCode})", range, showLoading);
                    return;
                }

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var root = JObject.Parse(body);

                // A missing or null success field counts as false.
                bool success = root["success"]?.Value<bool>() ?? false;
                if (!success)
                {
                    Log.Warning("AppStats: API returned success=false");
                    HandleFetchError("Server returned an error", range, showLoading);
                    return;
                }

                var dataArray = root["data"] as JArray;
                // A missing or empty data array is cached as an empty list with a fresh timestamp,
                // so it is throttled like any success and later rebuilds emit the empty state.
                if (dataArray == null || dataArray.Count == 0)
                {
                    lock (_lock)
                    {
                        _cachedApiData[range] = new List<AppStatItem>();
                        _lastFetchTime[range] = DateTime.UtcNow;
                    }
                    EmitState(FocusImpactState.CreateEmpty(), range);
                    return;
                }

                var items = new List<AppStatItem>();
                foreach (var appJson in dataArray)
                {
                    // Missing fields fall back to an empty string or 0 rather than failing the
                    // whole response.
                    var item = new AppStatItem
                    {
                        Source = appJson["source"]?.ToString() ?? "",
                        Description = appJson["description"]?.ToString() ?? "",
                        TotalQ = appJson["total_q"]?.Value<long>() ?? 0
                    };

                    var hourlyArray = appJson["data"] as JArray;
                    if (hourlyArray != null)
                    {
                        foreach (var hourJson in hourlyArray)
                        {
                            // A missing hour becomes 0 and a missing most_impact becomes
                            // "no_activity".
                            item.HourlyData.Add(new HourlyImpact
                            {
                                Hour = hourJson["activity_time"]?.Value<int>() ?? 0,
                                PositiveImpact = hourJson["positive_impact"]?.Value<double>() ?? 0,
                                NegativeImpact = hourJson["negative_impact"]?.Value<double>() ?? 0,
                                NeutralImpact = hourJson["neutral_impact"]?.Value<double>() ?? 0,
                                MostImpact = hourJson["most_impact"]?.ToString() ?? "no_activity"
                            });
                        }
                    }

                    items.Add(item);
                }

                Log.Information("AppStats: Fetched {Count} apps for {Range}", items.Count, range);

                lock (_lock)
                {
                    // Replaces the whole list for the range; BuildAndEmitState copies it under the
                    // same lock.
                    _cachedApiData[range] = items;
                    _lastFetchTime[range] = DateTime.UtcNow;
                }

                // Success is emitted before any icon work, so data appears without waiting for
                // icons.
                BuildAndEmitState(range);

                // Pre-fetch icons in background, then re-emit so timeline charts refresh
                // with bitmaps instead of letter initials
                _ = Task.Run(async () =>
                {
                    // Not awaited; the fetch completes while icons load for this same item list
                    // and range.
                    await PreFetchIconsAsync(items, range);
                });
            }
            catch (UnauthorizedAccessException)
            {
                // Each exception type maps to a short message; HandleFetchError then decides
                // between keeping cached data and showing an error.
                Log.Warning("AppStats: Unauthorized - token may be expired");
                HandleFetchError("Authentication error", range, showLoading);
            }
            catch (HttpRequestException ex)
            {
                Log.Warning(ex, "AppStats: Network error fetching data");
                HandleFetchError("Network error", range, showLoading);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as a TaskCanceledException.
                Log.Warning("AppStats: Request timed out");
                HandleFetchError("Request timed out", range, showLoading);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AppStats: Unexpected error fetching data");
                HandleFetchError("Unexpected error", range, showLoading);
            }
        }

        /// <summary>
        /// Example: a timer refresh fails while 10 apps are cached, so nothing is emitted and the
        /// old list stays. A loading fetch, or a range whose cache is missing or empty, gets a
        /// retryable error state instead.
        /// </summary>
        private void HandleFetchError(string message, TimeRange range, bool showLoading)
        {
            bool hasCachedData;
            lock (_lock)
            {
                hasCachedData = _cachedApiData.ContainsKey(range) && _cachedApiData[range].Count > 0;
            }

            if (!showLoading && hasCachedData)
            {
                Log.Debug("AppStats: Background refresh failed but keeping cached data");
                return;
            }

            EmitState(FocusImpactState.CreateError(message, canRetry: true), range);
        }

        /// <summary>
        /// The empty check and the copy happen under _lock; classification runs after the lock is
        /// released.
        /// </summary>
        private void BuildAndEmitState(TimeRange range)
        {
            List<AppStatItem> items;
            lock (_lock)
            {
                if (!_cachedApiData.TryGetValue(range, out var cached) || cached.Count == 0)
                {
                    EmitState(FocusImpactState.CreateEmpty(), range);
                    return;
                }
                // Copying lets classification and icon lookup work on a snapshot while a fetch may
                // replace the cached list.
                items = cached.ToList();
            }

            var appUsageList = new List<AppUsageInfo>();
            foreach (var item in items)
            {
                var impactType = ImpactType.Unknown;

                if (_focusRulesRepo != null)
                {
                    // The focus rules pick each app's impact, so calling this again after a rule
                    // or mode change gives new types without a network call.
                    var focusImpact = _focusRulesRepo.ClassifyAppBySource(item.Source);
                    impactType = focusImpact.FromFocusImpact();
                }

                // AppName falls back to Source when Description is empty.
                appUsageList.Add(new AppUsageInfo
                {
                    PackageName = item.Source,
                    AppName = string.IsNullOrEmpty(item.Description) ? item.Source : item.Description,
                    UsageTimeMs = item.TotalQ,
                    CurrentImpactType = impactType,
                    HistoricalDistribution = ImpactDistribution.ComputeFrom(item.HourlyData)
                });
            }
            // Apart, once icons exist: that code loads WPF's imaging assembly, which the tests' runtime lacks.
            if (Helpers.AppIconCache.HasIcons) AttachCachedIcons(appUsageList);

            var state = FocusImpactState.CreateSuccess(appUsageList);
            EmitState(state, range);
        }

        /// <summary>
        /// Only reads the icon cache; loading icons is left to PreFetchIconsAsync.
        /// </summary>
        private static void AttachCachedIcons(List<AppUsageInfo> apps)
        {
            foreach (var app in apps) app.IconBitmap = Helpers.AppIconCache.TryGetCached(app.PackageName);
        }

        /// <summary>
        /// Runs on whichever thread called it; the payload carries the current range and user mode
        /// at emit time.
        /// </summary>
        private void EmitState(FocusImpactState state, TimeRange range)
        {
            // A fetch that ends after the user moved to another range is not shown under that range.
            if (range != _currentTimeRange) return;
            var displayData = new AppStatsDisplayData
            {
                State = state,
                CurrentTimeRange = _currentTimeRange,
                UserMode = _userMode
            };
            DataUpdated?.Invoke(displayData);
        }

        /// <summary>
        /// Pre-fetch icons for all apps in the list.
        /// After icons are cached, re-emit display data so timeline charts refresh.
        /// </summary>
        private async Task PreFetchIconsAsync(List<AppStatItem> items, TimeRange range)
        {
            // Set once any lookup returns a non-null bitmap; if every lookup fails or returns
            // null, nothing is re-emitted.
            bool anyIconLoaded = false;

            foreach (var item in items)
            {
                try
                {
                    // Icons are requested one source at a time, and one failure does not stop the
                    // rest.
                    var bitmap = await Helpers.AppIconCache.GetIconAsync(item.Source);
                    if (bitmap != null)
                    {
                        anyIconLoaded = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("AppStats: Icon prefetch failed for {Source}: {Message}", item.Source, ex.Message);
                }
            }

            // Re-emit with icon bitmaps filled in — triggers timeline + leaderboard refresh
            if (anyIconLoaded && _currentTimeRange == range)
            {
                // The rebuild is queued on the WPF dispatcher, so this DataUpdated call runs on
                // the UI thread; with no Application.Current nothing is rebuilt. The range is
                // checked again inside because it may change before the queued action runs.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_currentTimeRange == range)
                    {
                        BuildAndEmitState(range);
                    }
                }));
            }
        }

        /// <summary>
        /// Called when FocusRulesRepository refreshes rules.
        /// Re-classifies from cached raw data without a new API call.
        /// </summary>
        private void OnRulesRefreshed()
        {
            // Errors from the rebuild, including ones thrown by DataUpdated handlers, are logged
            // here instead of reaching the code raising RulesRefreshed.
            try
            {
                lock (_lock)
                {
                    // Only a range with a cache entry is rebuilt; the lock is released before the
                    // rebuild takes it again.
                    if (!_cachedApiData.ContainsKey(_currentTimeRange)) return;
                }

                Log.Information("AppStats: Focus rules changed, recomputing impact types from cache");
                BuildAndEmitState(_currentTimeRange);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AppStats: Error recomputing after rules refresh");
            }
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread; the range is read when the task runs. Example: if
        /// the user switched to a range fetched 20 seconds ago, the throttle skips this tick.
        /// </summary>
        private void OnRefreshTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await FetchDataAsync(_currentTimeRange, showLoading: false);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "AppStats: Periodic refresh failed");
                }
            });
        }

        // ══════════════════════════════════════════════════════════════
        // IDISPOSABLE
        // ══════════════════════════════════════════════════════════════

        public void Dispose()
        {
            // A repeated Dispose returns at once.
            if (_disposed) return;
            _disposed = true;

            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer.Elapsed -= OnRefreshTimerElapsed;
                _refreshTimer.Dispose();
                _refreshTimer = null;
            }

            // Unsubscribes with the stored delegate so the rules repository keeps no reference to
            // this instance.
            if (_focusRulesRepo != null && _rulesRefreshedHandler != null)
            {
                _focusRulesRepo.RulesRefreshed -= _rulesRefreshedHandler;
            }

            lock (_lock)
            {
                // Afterwards SetUserMode and OnRulesRefreshed find no cache and emit nothing.
                _cachedApiData.Clear();
                _lastFetchTime.Clear();
            }

            Log.Information("AppStats: Repository disposed");
        }
    }
}
