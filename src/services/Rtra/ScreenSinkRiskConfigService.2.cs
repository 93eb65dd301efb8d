using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Serilog;

namespace lannotix.client.windows.Services.Rtra
{
    /// <summary>
    /// Service for managing ScreenSink Risk configuration.
    /// Loads from Firestore (config/global.screensink_risk) with fallback to Registry.
    /// </summary>
    public static class ScreenSinkRiskConfigService
    {
        private const string REGISTRY_KEY = @"SOFTWARE\LannoTix\ScreenSinkRiskConfig";
        private const string REGISTRY_VALUE = "ConfigJson";

        /// <summary>
        /// Starts with defaults so readers never see null before Initialize runs; volatile makes a
        /// swapped-in config visible to other threads without taking the lock.
        /// </summary>
        private static volatile ScreenSinkRiskConfig _config = ScreenSinkRiskConfig.GetDefault();
        private static readonly object _lock = new object();
        private static bool _isInitialized = false;

        /// <summary>
        /// Initialize the service. Call once at app startup.
        /// </summary>
        public static void Initialize()
        {
            // Unlocked fast path; the check is repeated inside the lock so two racing callers load
            // the cache only once.
            if (_isInitialized) return;

            lock (_lock)
            {
                if (_isInitialized) return;

                try
                {
                    LoadCachedConfig();
                    // Set only after loading so a repeated call can retry; the catch path also
                    // sets it, so a failed start is not retried.
                    _isInitialized = true;
                    Log.Information("ScreenSinkRiskConfigService initialized");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "ScreenSinkRiskConfigService: Error during initialization, using defaults");
                    // Resets to defaults in case the cache load left the config partly applied.
                    _config = ScreenSinkRiskConfig.GetDefault();
                    _isInitialized = true;
                }
            }
        }

        /// <summary>
        /// Get the current configuration.
        /// </summary>
        public static ScreenSinkRiskConfig GetConfig()
        {
            // Lock-free read of the volatile field; callers get whichever whole config object was
            // last assigned.
            return _config;
        }

        /// <summary>
        /// Update configuration from Firestore config/global document.
        /// Expects a field "screensink_risk" in the config_global document.
        /// </summary>
        /// <param name="configGlobal">The config/global document fields</param>
        public static void UpdateFromFirestore(JObject configGlobal)
        {
            if (configGlobal == null)
            {
                return;
            }

            try
            {
                // Extract screensink_risk field from config/global
                var riskField = configGlobal["screensink_risk"];
                if (riskField == null)
                {
                    Log.Debug("ScreenSinkRiskConfigService: No screensink_risk field in config/global");
                    return;
                }

                // Fields that are missing from the remote JSON keep whatever values the type's
                // constructor gives them, so Validate is the only gate on the result.
                var newConfig = riskField.ToObject<ScreenSinkRiskConfig>();
                if (newConfig == null)
                {
                    Log.Warning("ScreenSinkRiskConfigService: Failed to parse screensink_risk config");
                    return;
                }

                // A config that fails validation is dropped without being stored or cached, so the
                // last good config stays in force.
                if (!newConfig.Validate())
                {
                    Log.Warning("ScreenSinkRiskConfigService: Remote config failed validation (spec 10.4), keeping previous config");
                    return;
                }

                lock (_lock)
                {
                    // The lock only serializes writers; readers never take it.
                    _config = newConfig;
                }

                // Save to Registry cache
                SaveConfigToCache(newConfig);

                Log.Information("ScreenSinkRiskConfigService: Updated config from Firestore");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ScreenSinkRiskConfigService: Error updating from Firestore");
            }
        }

        /// <summary>
        /// Load cached config from Registry.
        /// </summary>
        private static void LoadCachedConfig()
        {
            // Every failure is logged and swallowed here, so in practice Initialize always ends on
            // its success path.
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGISTRY_KEY);
                var json = key?.GetValue(REGISTRY_VALUE) as string;

                if (string.IsNullOrEmpty(json))
                {
                    // No cached config, use defaults
                    return;
                }

                // Unlike the remote path, a cached config is applied without Validate.
                var cachedConfig = JsonConvert.DeserializeObject<ScreenSinkRiskConfig>(json);
                if (cachedConfig != null)
                {
                    // Assigned outside _lock; this relies on Initialize holding the lock when it
                    // calls this.
                    _config = cachedConfig;
                    Log.Information("ScreenSinkRiskConfigService: Loaded config from Registry cache");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ScreenSinkRiskConfigService: Error loading cached config");
            }
        }

        /// <summary>
        /// Save config to Registry cache.
        /// </summary>
        private static void SaveConfigToCache(ScreenSinkRiskConfig config)
        {
            try
            {
                var json = JsonConvert.SerializeObject(config);
                // CreateSubKey opens the key if it exists or creates it, and each save overwrites
                // the previous JSON.
                using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY);
                key.SetValue(REGISTRY_VALUE, json);
                Log.Debug("ScreenSinkRiskConfigService: Saved config to Registry cache");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "ScreenSinkRiskConfigService: Error saving config to cache");
            }
        }
    }
}
