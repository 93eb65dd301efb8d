/*
 * Holds one GlobalSettings object in a static field that every getter reads. Initialize must run
 * first: it installs the built-in settings, then swaps in the cached file if it is fresh enough.
 * Any getter called before that throws. UpdateFromRemote merges remote JSON over the current
 * settings, stamps LastCachedAt and writes the cache file that the next Initialize reads.
 */
using System;
using System.IO;
using lannotix.client.windows.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Global settings: the cached copy while it is younger than MaxConfigCacheHours, else the built-in ones,
    /// replaced by the remote ones from config/global when they arrive.
    /// Service addresses go through AppConfig.ServiceUrl.
    /// </summary>
    public static class GlobalConfigService
    {
        private const string CACHE_FILE = "global_config.json";
        private static GlobalSettings _settings;

        public static void Initialize()
        {
            // Built-in settings are set before the file is touched, so a missing, stale or broken
            // cache still leaves usable settings.
            var fallback = CreateFallbackSettings();
            _settings = fallback;
            try
            {
                var path = AppDataPaths.GetFile(CACHE_FILE);
                if (!File.Exists(path)) return;
                var cached = JsonConvert.DeserializeObject<GlobalSettings>(File.ReadAllText(path));
                // Milliseconds since UpdateFromRemote stamped the cache. A negative age, from a
                // stamp in the future, is rejected below.
                var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - cached.LastCachedAt;
                // The limit comes from the built-in settings, not from the cached file. With the
                // built-in 24 hours, a cache written 23 hours ago is used and one from 25 hours
                // ago is not. A file containing null makes cached null, so the next access throws
                // and the catch keeps the built-in settings.
                if (age >= 0 && age < TimeSpan.FromHours(fallback.Urls.Limits.MaxConfigCacheHours).TotalMilliseconds)
                {
                    _settings = cached;
                    Log.Information("GlobalConfigService: using cached settings (version {Version})", cached.Version);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "GlobalConfigService: cached settings unreadable, using built-in ones");
            }
        }

        /// <summary>
        /// Takes the settings from config/global (plain JSON, keys as in GlobalSettings: version, features, urls):
        /// the values it has replace the current ones, the rest stay; the result is cached.
        /// </summary>
        public static void UpdateFromRemote(JObject configGlobal)
        {
            try
            {
                // A JSON round trip makes a deep copy. PopulateObject then never changes the
                // object the getters are reading, and a failure before the swap leaves _settings
                // as it was.
                var updated = JsonConvert.DeserializeObject<GlobalSettings>(JsonConvert.SerializeObject(_settings ?? CreateFallbackSettings()));
                // Only keys present in the remote JSON overwrite values. Newtonsoft fills nested
                // objects in place, so a config holding only
                // urls.limits.maxActivityRecordsPerBatch keeps every other limit and URL. Key
                // matching ignores case.
                JsonConvert.PopulateObject(configGlobal.ToString(), updated);
                updated.LastCachedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _settings = updated;
                // The cache is written after the swap. If the write throws, the new settings stay
                // in memory for this run while the file keeps the older copy.
                File.WriteAllText(AppDataPaths.GetFile(CACHE_FILE), JsonConvert.SerializeObject(updated));
                Log.Information("GlobalConfigService: remote settings applied (version {Version})", updated.Version);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "GlobalConfigService: remote settings not applied");
            }
        }

        /// <summary>
        /// Throws until Initialize or UpdateFromRemote has set _settings.
        /// </summary>
        private static GlobalSettings Settings => _settings ?? throw new InvalidOperationException("GlobalConfigService not initialized");

        /// <summary>
        /// Root is returned as stored. The API addresses below come from ApiUrls' Full* properties
        /// and each passes through AppConfig.ServiceUrl.
        /// </summary>
        public static string GetRootUrl() => Settings.Urls.Web.Root;
        public static string GetFocusStatsUrl() => AppConfig.ServiceUrl(Settings.Urls.Api.FullGetScoreUrl);
        public static string GetIngestDataUrl() => AppConfig.ServiceUrl(Settings.Urls.Api.FullIngestDataUrl);
        public static string GetCustomTokenUrl() => AppConfig.ServiceUrl(Settings.Urls.Api.FullCustomTokenUrl);
        public static string GetVersionCheckUrl() => AppConfig.ServiceUrl(Settings.Urls.Api.VersionCheck);
        public static string GetTokenRefreshUrl() => AppConfig.ServiceUrl(Settings.Urls.Api.TokenRefresh);
        public static bool IsBackgroundSyncEnabled() => Settings.Features.BackgroundSyncEnabled;
        public static bool IsAutoStartEnabled() => Settings.Features.AutoStartEnabled;
        public static bool IsAutoUpdateEnabled() => Settings.Features.AutoUpdateEnabled;
        /// <summary>
        /// DataManager.SubmitPendingAsync uses this as the number of records it takes per request.
        /// </summary>
        public static int GetBatchSize() => Settings.Urls.Limits.MaxActivityRecordsPerBatch;
        public static int GetHttpClientTimeout() => Settings.Urls.Timeouts.HttpClientTimeoutSeconds;
        public static int GetTokenConnectTimeout() => Settings.Urls.Timeouts.TokenConnectSeconds;

        private static GlobalSettings CreateFallbackSettings()
        {
            // Used until a fresh cache or a remote update replaces it. Its MaxConfigCacheHours
            // also decides cache freshness in Initialize, whatever the cache itself says.
            return new GlobalSettings
            {
                Version = 1,
                Features = new FeatureConfig
                {
                    BackgroundSyncEnabled = true,
                    Last24hCardEnabled = true,
                    OverlayNudgesEnabled = true,
                    AutoStartEnabled = true,
                    TrayNotificationsEnabled = true,
                    AutoUpdateEnabled = true
                },
                Urls = new UrlConfig
                {
                    Api = new ApiUrls
                    {
                        Base = "https://functions.focusapp.example",
                        CustomToken = "/getCustomToken",
                        IngestData = "/ingestDataFunction",
                        GetScore = "/getscoreonlyfunction",
                        VersionCheck = "https://updates.focusapp.example/app/latest-version.json",
                        TokenRefresh = "https://securetoken.googleapis.com/v1/token"
                    },
                    Web = new WebUrls
                    {
                        PrivacyPolicy = "https://focusapp.example/PP",
                        Root = "https://focusapp.example",
                        TokenEnabled = "https://focusapp.example/?customToken="
                    },
                    Timeouts = new TimeoutConfig
                    {
                        ApiConnectSeconds = 60,
                        ApiReadSeconds = 60,
                        TokenConnectSeconds = 5,
                        WebViewRenderSeconds = 10,
                        HttpClientTimeoutSeconds = 30
                    },
                    Limits = new LimitConfig
                    {
                        MaxActivityRecordsPerBatch = 50,
                        MaxConfigCacheHours = 24,
                        MinRefreshIntervalMinutes = 5,
                        SubmissionIntervalMinutes = 15
                    }
                }
            };
        }
    }
}
