/*
 * Data classes for the global settings, with features and URLs nested inside. The URLs in turn
 * hold API and web addresses, timeouts and limits. Each nested object is created together with its
 * parent, so a path such as settings.Urls.Limits never meets a null section unless one is
 * assigned. Unset values are false, 0 or null.
 */
namespace lannotix.client.windows.Models
{
    /// <summary>Global app settings: features, service addresses, timeouts and limits.</summary>
    public class GlobalSettings
    {
        public int Version { get; set; }
        public FeatureConfig Features { get; set; } = new();
        public UrlConfig Urls { get; set; } = new();
        public long LastCachedAt { get; set; }
    }

    public class FeatureConfig
    {
        public bool BackgroundSyncEnabled { get; set; }
        public bool Last24hCardEnabled { get; set; }
        public bool OverlayNudgesEnabled { get; set; }
        public bool AutoStartEnabled { get; set; }
        public bool TrayNotificationsEnabled { get; set; }
        public bool AutoUpdateEnabled { get; set; }
    }

    public class UrlConfig
    {
        public ApiUrls Api { get; set; } = new();
        public WebUrls Web { get; set; } = new();
        public TimeoutConfig Timeouts { get; set; } = new();
        public LimitConfig Limits { get; set; } = new();
    }

    /// <summary>CustomToken, IngestData and GetScore are paths joined to Base; the others are whole URLs.</summary>
    public class ApiUrls
    {
        public string Base { get; set; }
        public string CustomToken { get; set; }
        public string IngestData { get; set; }
        public string GetScore { get; set; }
        public string VersionCheck { get; set; }
        public string TokenRefresh { get; set; }
        /// <summary>
        /// Plain concatenation with no separator added, so the slash must be in Base or in the
        /// path: "b/" + "ingest" gives "b/ingest". A null part counts as empty.
        /// </summary>
        public string FullIngestDataUrl => Base + IngestData;
        public string FullCustomTokenUrl => Base + CustomToken;
        public string FullGetScoreUrl => Base + GetScore;
    }

    public class WebUrls
    {
        public string PrivacyPolicy { get; set; }
        public string Root { get; set; }
        public string TokenEnabled { get; set; }
    }

    public class TimeoutConfig
    {
        public int ApiConnectSeconds { get; set; }
        public int ApiReadSeconds { get; set; }
        public int TokenConnectSeconds { get; set; }
        public int WebViewRenderSeconds { get; set; }
        public int HttpClientTimeoutSeconds { get; set; }
    }

    public class LimitConfig
    {
        public int MaxActivityRecordsPerBatch { get; set; }
        public int MaxConfigCacheHours { get; set; }
        public int MinRefreshIntervalMinutes { get; set; }
        public int SubmissionIntervalMinutes { get; set; }
    }
}
