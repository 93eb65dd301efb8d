/*
 * Prints configuration values to the console to show that GlobalConfigService can be initialized
 * and read. TestConfiguration calls Initialize first. It then reads URLs, feature flags, batch
 * size and timeout through static accessors. Finally it prints values from a GlobalSettings object
 * that GetTestFallbackSettings builds locally without touching the service. It only prints and
 * asserts nothing, and failures are written out rather than rethrown, so a caller cannot tell
 * success from failure.
 */
using System;
using lannotix.client.windows.Services;

namespace lannotix.client.windows
{
    /// <summary>
    /// Simple test to verify global configuration service functionality
    /// This can be called from the application startup to validate the setup
    /// </summary>
    public static class TestGlobalConfig
    {
        /// <summary>
        /// Tests the global configuration service by accessing various settings and URLs
        /// </summary>
        public static void TestConfiguration()
        {
            try
            {
                Console.WriteLine("Testing Global Configuration Service...");

                // Test initialization
                GlobalConfigService.Initialize();

                // Test URL accessors
                Console.WriteLine("\nTesting GlobalConfigService URLs:");
                // These accessors are read only after Initialize above, so they reflect whatever
                // it loaded.
                Console.WriteLine($"Root URL: {GlobalConfigService.GetRootUrl()}");
                Console.WriteLine($"Focus Stats URL: {GlobalConfigService.GetFocusStatsUrl()}");
                Console.WriteLine($"Ingest Data URL: {GlobalConfigService.GetIngestDataUrl()}");
                Console.WriteLine($"Version Check URL: {GlobalConfigService.GetVersionCheckUrl()}");
                Console.WriteLine($"Token Refresh URL: {GlobalConfigService.GetTokenRefreshUrl()}");

                // Test configuration values
                Console.WriteLine("\nTesting Configuration Values:");
                // The booleans, batch size and timeout are printed as returned, in whatever type
                // and format each accessor gives.
                Console.WriteLine($"Background sync enabled: {GlobalConfigService.IsBackgroundSyncEnabled()}");
                Console.WriteLine($"Auto start enabled: {GlobalConfigService.IsAutoStartEnabled()}");
                Console.WriteLine($"Batch size: {GlobalConfigService.GetBatchSize()}");
                Console.WriteLine($"HTTP client timeout: {GlobalConfigService.GetHttpClientTimeout()}");

                // Test fallback settings creation
                var fallbackSettings = GetTestFallbackSettings();
                Console.WriteLine($"\nTesting Fallback Settings Construction:");
                // These values come from the local object built below, not from
                // GlobalConfigService, so they show what the GlobalSettings model reports for
                // hard-coded values rather than what the service loaded.
                Console.WriteLine($"Fallback settings version: {fallbackSettings.Version}");
                Console.WriteLine($"Full Ingest Data URL: {fallbackSettings.Urls.Api.FullIngestDataUrl}");
                Console.WriteLine($"Full Custom Token URL: {fallbackSettings.Urls.Api.FullCustomTokenUrl}");
                Console.WriteLine($"Full Get Score URL: {fallbackSettings.Urls.Api.FullGetScoreUrl}");

                Console.WriteLine("\nGlobal Configuration Service test completed successfully!");
            }
            catch (Exception ex)
            {
                // Any exception, including one from Initialize, ends the run here with its message
                // and stack trace on the console; it is not rethrown.
                Console.WriteLine($"Test failed: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Gets the fallback settings for testing
        /// </summary>
        private static Models.GlobalSettings GetTestFallbackSettings()
        {
            // Builds a complete GlobalSettings with every section filled. All six feature flags
            // are on. API endpoints are a Base plus relative paths, alongside two absolute
            // addresses. Web addresses, timeouts in seconds and batch limits are also set. Version
            // is 1 and LastCachedAt is 0, and each call returns a new object that the service
            // never sees.
            return new Models.GlobalSettings
            {
                Version = 1,
                Features = new Models.FeatureConfig
                {
                    BackgroundSyncEnabled = true,
                    Last24hCardEnabled = true,
                    OverlayNudgesEnabled = true,
                    AutoStartEnabled = true,
                    TrayNotificationsEnabled = true,
                    AutoUpdateEnabled = true
                },
                Urls = new Models.UrlConfig
                {
                    Api = new Models.ApiUrls
                    {
                        Base = "https://functions.focusapp.example",
                        CustomToken = "/getCustomToken",
                        IngestData = "/ingestDataFunction",
                        GetScore = "/getscoreonlyfunction",
                        VersionCheck = "https://updates.focusapp.example/app/latest-version.json",
                        TokenRefresh = "https://securetoken.googleapis.com/v1/token"
                    },
                    Web = new Models.WebUrls
                    {
                        PrivacyPolicy = "https://focusapp.example/PP",
                        Root = "https://focusapp.example",
                        TokenEnabled = "https://focusapp.example/?customToken="
                    },
                    Timeouts = new Models.TimeoutConfig
                    {
                        ApiConnectSeconds = 60,
                        ApiReadSeconds = 60,
                        TokenConnectSeconds = 5,
                        WebViewRenderSeconds = 10,
                        HttpClientTimeoutSeconds = 30
                    },
                    Limits = new Models.LimitConfig
                    {
                        MaxActivityRecordsPerBatch = 50,
                        MaxConfigCacheHours = 24,
                        MinRefreshIntervalMinutes = 5,
                        SubmissionIntervalMinutes = 15
                    }
                },
                LastCachedAt = 0
            };
        }
    }
}
