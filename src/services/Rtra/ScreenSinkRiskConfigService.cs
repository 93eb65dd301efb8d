/*
 * Defines the tunable risk settings with built-in defaults and a partial range check, and holds
 * the active settings for the process in a static service. Initialize loads a cached JSON copy
 * from the current user's registry once, keeping defaults if none exists or it fails to parse.
 * UpdateFromFirestore reads the screensink_risk field of the config/global document and applies it
 * only if Validate passes. It then writes the new config back to the registry cache. GetConfig
 * returns the current object without locking, so readers see either the old or the new config as a
 * whole.
 */
using System.Collections.Generic;
using System.Threading;
using lannotix.client.windows.Models.Rtra;
using Serilog;
using Timer = System.Timers.Timer;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;


namespace lannotix.client.windows.Services.Rtra
{
    /// <summary>
    /// データ駆動型のリスク判定設定
    /// </summary>
    public class ScreenSinkRiskConfig
    {
        public SessionScoringConfig SessionScoring { get; set; } = new();
        public TrajectoryConfig Trajectory { get; set; } = new();
        public CombinationConfig Combination { get; set; } = new();
        public SmoothingConfig Smoothing { get; set; } = new();
        public ExponentialGrowthConfig ExponentialGrowth { get; set; } = new();
        public RiskFloorConfig RiskFloor { get; set; } = new();
        public LayerMergingConfig LayerMerging { get; set; } = new();
        public AlertsConfig Alerts { get; set; } = new();
        public ProbabilityThresholdsConfig ProbabilityThresholds { get; set; } = new();
        public FocusEngineConfig FocusEngine { get; set; } = new();

        /// <summary>
        /// Checks only the focus engine rates and window, the tier list, the near-screensink versus
        /// high-risk ordering and the smoothing rates; other sections are accepted as given. Rates
        /// must lie in (0, 1], so a DecreaseRate of 0 fails.
        /// </summary>
        public bool Validate()
        {
            if (FocusEngine.BuildupRate <= 0 || FocusEngine.BuildupRate > 1) return false;
            if (FocusEngine.DecayRate <= 0 || FocusEngine.DecayRate > 1) return false;
            if (FocusEngine.WindowMinutes < 1 || FocusEngine.WindowMinutes > 60) return false;
            if (SessionScoring.Tiers == null || SessionScoring.Tiers.Count == 0) return false;
            // Near-screensink must trigger below the high-risk threshold: the defaults 45 and 50
            // pass, and 50 and 50 would fail.
            if (Alerts.NearScreensink.Probability >= Alerts.HighRiskThreshold) return false;
            if (Smoothing.IncreaseRate <= 0 || Smoothing.IncreaseRate > 1) return false;
            if (Smoothing.DecreaseRate <= 0 || Smoothing.DecreaseRate > 1) return false;
            return true;
        }

        /// <summary>
        /// Each call builds a new object, so changing the result does not affect the stored config.
        /// </summary>
        public static ScreenSinkRiskConfig GetDefault()
        {
            return new ScreenSinkRiskConfig
            {
                SessionScoring = new SessionScoringConfig
                {
                    Tiers = new List<SessionScoringTier>
                    {
                        new() { NegativeRatio = 0.35, MinMinutes = 3.5, Score = 0.9 },
                        new() { NegativeRatio = 0.28, MinMinutes = 2.0, Score = 0.7 },
                        new() { NegativeRatio = 0.21, MinMinutes = 1.5, Score = 0.5 },
                        new() { NegativeRatio = 0.14, MinMinutes = 0, Score = 0.3 },
                        new() { NegativeRatio = 0.07, MinMinutes = 0, Score = 0.15 },
                    },
                    DefaultScore = 0.08,
                },
                Trajectory = new TrajectoryConfig
                {
                    AlreadyScreensinkBonus = 0.26,
                    DispersedNegativeBonus = 0.20,
                    DispersedNegativeRatio = 0.10,
                    RisingHigh = new RisingThreshold { Bonus = 0.13, Minutes = 2.0, Ratio = 0.14 },
                    RisingLow = new RisingThreshold { Bonus = 0.07, Minutes = 0.7, Ratio = 0.10 },
                },
                Combination = new CombinationConfig
                {
                    DispersedModeWeight = 0.4,
                },
                Smoothing = new SmoothingConfig
                {
                    IncreaseRate = 0.9,
                    DecreaseRate = 0.2,
                    NegativeSessionMultiplier = 0.35,
                },
                ExponentialGrowth = new ExponentialGrowthConfig
                {
                    MinMinutes = 0.7,
                    Power = 1.5,
                    Multiplier = 3,
                },
                RiskFloor = new RiskFloorConfig
                {
                    Base = 25,
                    PerMinute = 4,
                    Max = 85,
                    MinNegativeMs = 30000,
                },
                LayerMerging = new LayerMergingConfig
                {
                    HighProbabilityThreshold = 50,
                },
                Alerts = new AlertsConfig
                {
                    HighRiskThreshold = 50,
                    NearScreensink = new NearScreensinkConfig
                    {
                        Probability = 45,
                        NegativeRatio = 0.18,
                        MinNegativeMs = 120000,
                    },
                },
                ProbabilityThresholds = new ProbabilityThresholdsConfig
                {
                    MediumThreshold = 40,
                    HighThreshold = 70,
                    CriticalThreshold = 85,
                },
                FocusEngine = new FocusEngineConfig
                {
                    BuildupRate = 0.35,
                    DecayRate = 0.02,
                    WindowMinutes = 7,
                    ImpactPositive = +2.0,
                    ImpactNeutral = +0.4,
                    ImpactNegative = -2.0,
                    ImpactIdle = -0.5,
                },
            };
        }
    }

    public class SessionScoringConfig
    {
        /// <summary>
        /// Empty by default, so deserialized JSON that omits tiers fails Validate and is rejected
        /// by UpdateFromFirestore.
        /// </summary>
        public List<SessionScoringTier> Tiers { get; set; } = new();
        public double DefaultScore { get; set; } = 0.08;
    }

    public class SessionScoringTier
    {
        public double NegativeRatio { get; set; }
        public double MinMinutes { get; set; }
        public double Score { get; set; }
    }

    public class TrajectoryConfig
    {
        public double AlreadyScreensinkBonus { get; set; } = 0.26;
        public double DispersedNegativeBonus { get; set; } = 0.20;
        public double DispersedNegativeRatio { get; set; } = 0.10;
        /// <summary>
        /// These start with zero bonus, minutes and ratio, unlike GetDefault, so JSON lacking
        /// RisingHigh or RisingLow yields zeros.
        /// </summary>
        public RisingThreshold RisingHigh { get; set; } = new();
        public RisingThreshold RisingLow { get; set; } = new();
    }

    public class RisingThreshold
    {
        public double Bonus { get; set; }
        public double Minutes { get; set; }
        public double Ratio { get; set; }
    }

    public class CombinationConfig
    {
        public double DispersedModeWeight { get; set; } = 0.4;
    }

    public class SmoothingConfig
    {
        public double IncreaseRate { get; set; } = 0.9;
        public double DecreaseRate { get; set; } = 0.2;
        public double NegativeSessionMultiplier { get; set; } = 0.35;
    }

    public class ExponentialGrowthConfig
    {
        public double MinMinutes { get; set; } = 0.7;
        public double Power { get; set; } = 1.5;
        public int Multiplier { get; set; } = 3;
    }

    public class RiskFloorConfig
    {
        /// <summary>
        /// Also the starting value of the passive-consumption boost in RiskAssessmentOrchestrator.
        /// </summary>
        public int Base { get; set; } = 25;
        public int PerMinute { get; set; } = 4;
        public int Max { get; set; } = 85;
        public long MinNegativeMs { get; set; } = 30000; // 30s
    }

    public class LayerMergingConfig
    {
        /// <summary>
        /// Compared against percent scores; a layer strictly above it wins the risk merge.
        /// </summary>
        public int HighProbabilityThreshold { get; set; } = 50;
    }

    public class AlertsConfig
    {
        public int HighRiskThreshold { get; set; } = 50;
        public NearScreensinkConfig NearScreensink { get; set; } = new();
    }

    public class NearScreensinkConfig
    {
        public int Probability { get; set; } = 45;
        public double NegativeRatio { get; set; } = 0.18;
        public long MinNegativeMs { get; set; } = 120000; // 2min
    }

    public class ProbabilityThresholdsConfig
    {
        public int MediumThreshold { get; set; } = 40;
        public int HighThreshold { get; set; } = 70;
        public int CriticalThreshold { get; set; } = 85;
    }

    public class FocusEngineConfig
    {
        public double BuildupRate { get; set; } = 0.35;
        public double DecayRate { get; set; } = 0.02;
        /// <summary>
        /// Validate accepts 1 to 60; the orchestrator passes this to the L3 data metrics.
        /// </summary>
        public int WindowMinutes { get; set; } = 7;
        public double ImpactPositive { get; set; } = 2.0;
        public double ImpactNeutral { get; set; } = 0.4;
        public double ImpactNegative { get; set; } = -2.0;
        public double ImpactIdle { get; set; } = -0.5;
    }
}

namespace lannotix.client.windows.Services.Rtra
{
    /// <summary>
    /// Service for managing ScreenSink Risk configuration.
    /// Loads from Firestore (config/global.screensink_risk) with fallback to Registry.
    /// </summary>
    public static class ScreenSinkRiskConfigService
    {
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so each Windows user has their own cache.
        /// </summary>
        private const string REGISTRY_KEY = @"SOFTWARE\LannoTix\ScreenSinkRiskConfig";
        private const string REGISTRY_VALUE = "ConfigJson";

        /// <summary>
        /// Starts at the defaults, so GetConfig works before Initialize; volatile makes a reference
        /// written by one thread visible to readers on other threads.
        /// </summary>
        private static volatile ScreenSinkRiskConfig _config = ScreenSinkRiskConfig.GetDefault();
        private static readonly object _lock = new object();
        /// <summary>
        /// Set on both the success and the failure path, so a failed load is not retried.
        /// </summary>
        private static bool _isInitialized = false;

        /// <summary>
        /// Initialize the service. Call once at app startup.
        /// </summary>
        public static void Initialize()
        {
            // The unlocked check skips the lock after startup; the second check inside the lock
            // stops two racing threads from both loading.
            if (_isInitialized) return;

            lock (_lock)
            {
                if (_isInitialized) return;

                try
                {
                    // LoadCachedConfig catches its own errors, so a bad registry value just leaves
                    // the defaults in place.
                    LoadCachedConfig();
                    _isInitialized = true;
                    Log.Information("ScreenSinkRiskConfigService initialized");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "ScreenSinkRiskConfigService: Error during initialization, using defaults");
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
            return _config;
        }

        /// <summary>
        /// Update configuration from Firestore config/global document.
        /// Expects a field "screensink_risk" in the config_global document.
        /// </summary>
        /// <param name="configGlobal">The config/global document fields</param>
        public static void UpdateFromFirestore(JObject configGlobal)
        {
            // A null document is ignored and the current config stays.
            if (configGlobal == null)
            {
                return;
            }

            try
            {
                // Extract screensink_risk field from config/global
                var riskField = configGlobal["screensink_risk"];
                // A missing field keeps the current config.
                if (riskField == null)
                {
                    Log.Debug("ScreenSinkRiskConfigService: No screensink_risk field in config/global");
                    return;
                }

                // Newtonsoft sets only the fields present in the JSON; absent sections keep the
                // property initializers, which differ from GetDefault for Tiers and the rising
                // thresholds.
                var newConfig = riskField.ToObject<ScreenSinkRiskConfig>();
                if (newConfig == null)
                {
                    Log.Warning("ScreenSinkRiskConfigService: Failed to parse screensink_risk config");
                    return;
                }

                // A rejected config is neither applied nor cached.
                if (!newConfig.Validate())
                {
                    Log.Warning("ScreenSinkRiskConfigService: Remote config failed validation, keeping previous config");
                    return;
                }

                // The lock serializes this write with Initialize; GetConfig reads without it.
                lock (_lock)
                {
                    _config = newConfig;
                }

                // Save to Registry cache
                SaveConfigToCache(newConfig);

                Log.Information("ScreenSinkRiskConfigService: Updated config from Firestore");
            }
            catch (Exception ex)
            {
                // Errors before the swap leave the previous config in effect.
                Log.Error(ex, "ScreenSinkRiskConfigService: Error updating from Firestore");
            }
        }

        /// <summary>
        /// Load cached config from Registry.
        /// </summary>
        private static void LoadCachedConfig()
        {
            try
            {
                // A missing key yields a null json through the null-conditional read, which
                // returns with the current config.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGISTRY_KEY);
                var json = key?.GetValue(REGISTRY_VALUE) as string;

                if (string.IsNullOrEmpty(json))
                {
                    // No cached config, use defaults
                    return;
                }

                // Malformed JSON throws into the catch below and leaves the current config
                // unchanged.
                var cachedConfig = JsonConvert.DeserializeObject<ScreenSinkRiskConfig>(json);
                if (cachedConfig != null)
                {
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
                // CreateSubKey opens the key or creates it if absent; the value holds the whole
                // config as one JSON string.
                using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY);
                key.SetValue(REGISTRY_VALUE, json);
                Log.Debug("ScreenSinkRiskConfigService: Saved config to Registry cache");
            }
            catch (Exception ex)
            {
                // A failed cache write does not undo the in-memory update.
                Log.Warning(ex, "ScreenSinkRiskConfigService: Error saving config to cache");
            }
        }
    }
}
