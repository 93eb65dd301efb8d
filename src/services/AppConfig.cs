using System;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Keys and service addresses from the environment. No key is built in: an unset one is empty, and the
    /// callers' own checks answer. LANNOTIX_SERVICE_HOST (e.g. http://127.0.0.1:5080) points every fixed
    /// service address at one host, keeping its path and query.
    /// </summary>
    public static class AppConfig
    {
        public static string GetFirebaseApiKey() => Read("LANNOTIX_FIREBASE_API_KEY");
        public static string GetFirebaseProjectId() => Read("LANNOTIX_FIREBASE_PROJECT_ID");
        public static string GetGoogleClientId() => Read("LANNOTIX_GOOGLE_CLIENT_ID");
        public static string GetGoogleClientSecret() => Read("LANNOTIX_GOOGLE_CLIENT_SECRET");

        public static string ServiceUrl(string url)
        {
            var host = Read("LANNOTIX_SERVICE_HOST");
            if (host.Length == 0) return url;
            var target = new Uri(host);
            var result = new UriBuilder(url) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.AbsoluteUri;
            return url.EndsWith("/") ? result : result.TrimEnd('/');
        }

        private static string Read(string name) => Environment.GetEnvironmentVariable(name) ?? string.Empty;
    }
}
