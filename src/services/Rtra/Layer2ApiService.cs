/*
 * Fetches a per-user risk assessment over HTTP, parses the JSON into the Layer2Assessment model
 * and keeps the last successful result in memory with its fetch time. FetchAssessmentAsync serves
 * that cache while it is under a minute old. Otherwise it takes a non-blocking lock so only one
 * request runs at a time. On a missing token, HTTP error or exception it falls back to whatever
 * was cached before. GetCachedAssessment, IsAvailable and GetL2Freshness only read the shared
 * cache, and the tier comes from the FetchedAt stamp written during a successful fetch.
 * ParseResponse and the timestamp helpers fill defaults for absent fields instead of failing.
 */
using System.Net.Http;
using lannotix.client.windows.Models.Rtra;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace lannotix.client.windows.Services.Rtra
{
    /// <summary>
    /// Client for the Layer 2 deep analysis Cloud Function.
    /// 
    /// Fetches L2 assessments from the getRealTimeRiskAssessmentFunction endpoint,
    /// maintains a freshness-aware cache, and provides the blended assessment data
    /// to the UI layer.
    /// 
    /// Freshness tiers:
    ///   &lt; 60s   => FRESH  (ideal, just computed)
    ///   &lt; 300s  => RECENT (usable, acceptable for blending)
    ///   &lt; 900s  => STALE  (old, degraded influence)
    ///   &gt;= 900s => EXPIRED (fallback to Layer 1 only)
    /// </summary>
    public class Layer2ApiService
    {
        /// <summary>
        /// Used as a try-lock: WaitAsync(0) returns false at once when another fetch holds it, so
        /// concurrent callers get the current cache instead of queuing for a second request.
        /// </summary>
        private readonly SemaphoreSlim _fetchLock = new(1, 1);
        /// <summary>
        /// Replaced only after a successful parse and never cleared, so every later failure path
        /// keeps returning the last good assessment.
        /// </summary>
        private Layer2Assessment? _cachedResponse;
        /// <summary>
        /// Unix milliseconds of the last successful fetch, written together with FetchedAt from the
        /// same value; only the cache check reads it.
        /// </summary>
        private long _lastFetchTimestamp;

        /// <summary>
        /// Fetch a Layer 2 assessment from the API, using a freshness-based cache.
        /// </summary>
        /// <param name="userId">The user whose data to analyze.</param>
        /// <param name="forceRefresh">If true, fetch from API even if cache is fresh.</param>
        /// <returns>The L2 assessment, or null on failure.</returns>
        public async Task<Layer2Assessment?> FetchAssessmentAsync(string userId, bool forceRefresh = false)
        {
            // Captured before the request, so the cache age counts from when the request started,
            // not from when the response arrived.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Return cached if fresh enough and not forcing refresh
            if (!forceRefresh && _cachedResponse != null)
            {
                var age = now - _lastFetchTimestamp;
                // Example: fetched at 1,000,000 ms and called at 1,045,000 gives age 45,000, which
                // is served from cache; at 1,060,000 the age equals the bound and a new request is
                // made.
                if (age < 60000L)
                {
                    Log.Debug("Layer2ApiService: Returning cached response (age {AgeMs}ms)", age);
                    return _cachedResponse;
                }
            }

            // Deduplicate concurrent fetch calls
            if (!await _fetchLock.WaitAsync(0))
            {
                // Can be null when nothing has been fetched yet; the caller does not wait for the
                // in-flight fetch to finish.
                return _cachedResponse;
            }

            // The try begins only after the lock is acquired, so the finally releases exactly the
            // permit this call took.
            try
            {
                var tokenProvider = new TokenProvider();
                var token = await tokenProvider.GetValidTokenAsync();

                // Returns without any network call, and the timestamp is untouched, so the next
                // call tries again.
                if (string.IsNullOrEmpty(token))
                {
                    Log.Warning("Layer2ApiService: No valid token available");
                    return _cachedResponse;
                }

                var baseUrl = AppConfig.ServiceUrl("https://risk-functions.example/getRealTimeRiskAssessmentFunction");
                var windowMinutes = 7;
                // Escaping keeps spaces or '&' in the id from breaking the query; for example "a
                // b&c" becomes "a%20b%26c".
                var url = $"{baseUrl}?userid={Uri.EscapeDataString(userId)}&windowMinutes={windowMinutes}";

                // A fresh client is created and disposed per fetch; hitting the 15-second timeout
                // raises an exception that the catch below turns into a cache return.
                using var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                client.DefaultRequestHeaders.Add("User-Agent", "PravaApp-Layer2/1.0");
                client.Timeout = TimeSpan.FromSeconds(15);

                var response = await client.GetAsync(url);
                // A non-success status keeps the old cache and timestamp, so the next call retries
                // immediately instead of waiting a minute.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Layer2ApiService: API returned {StatusCode}", response.StatusCode);
                    return _cachedResponse;
                }

                var json = await response.Content.ReadAsStringAsync();
                var assessment = ParseResponse(json);

                // When parsing fails, the cache keeps the previous assessment, but this call
                // itself returns null rather than the cached value.
                if (assessment != null)
                {
                    assessment.FetchedAt = now;
                    _cachedResponse = assessment;
                    _lastFetchTimestamp = now;

                    // Every section is optional in the response, so each logged field is read
                    // null-conditionally.
                    Log.Information(
                        "Layer2ApiService: Fetched L2 assessment. L1 focus={L1Focus}, L2 entries={L2Entries}, Risk={Risk}",
                        assessment.Layer1State?.FocusLevel,
                        assessment.Layer2Data?.EntryCount,
                        assessment.Estimation?.ScreensinkRisk
                    );
                }

                return assessment;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Layer2ApiService: Error fetching L2 assessment");
                return _cachedResponse; // Return stale cache on error
            }
            finally
            {
                _fetchLock.Release();
            }
        }

        /// <summary>
        /// Get the most recent cached L2 assessment, or null if none available.
        /// </summary>
        public Layer2Assessment? GetCachedAssessment()
        {
            // Performs no age check, so the result may be arbitrarily old; pair it with
            // GetL2Freshness to judge it.
            return _cachedResponse;
        }

        /// <summary>
        /// Whether a valid L2 assessment is cached.
        /// </summary>
        public bool IsAvailable => _cachedResponse != null;

        /// <summary>
        /// Get the freshness tier of the currently cached assessment.
        /// </summary>
        public L2Freshness GetL2Freshness()
        {
            // Having no assessment is reported with the same tier as very old data.
            if (_cachedResponse == null)
                return L2Freshness.EXPIRED;

            // Example: an age of 200,000 ms is RECENT, and exactly 900,000 is EXPIRED because
            // every bound is exclusive.
            var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _cachedResponse.FetchedAt;

            return age switch
            {
                < 60000L => L2Freshness.FRESH,
                < 300000L => L2Freshness.RECENT,
                < 900000L => L2Freshness.STALE,
                _ => L2Freshness.EXPIRED
            };
        }

        /// <summary>
        /// Parse the JSON response from the Cloud Function into our model.
        /// </summary>
        private Layer2Assessment? ParseResponse(string json)
        {
            try
            {
                // Throws on malformed JSON or a non-object root. A field of the wrong type also
                // throws inside Value<T>. Either case lands in the catch and yields null.
                var root = JObject.Parse(json);
                // A missing timestamp becomes 0 and a missing window falls back to 7 minutes.
                var assessment = new Layer2Assessment
                {
                    Timestamp = ParseIsoTimestamp(root["timestamp"]?.Value<string>()),
                    TimeWindowMinutes = root["time_window_minutes"]?.Value<int>() ?? 7
                };

                // Parse Layer 1
                var layer1Json = root["layer1"];
                // HasValues is false for an empty object, so "{}" is treated like an absent
                // section and leaves Layer1State at its default.
                if (layer1Json != null && layer1Json.HasValues)
                {
                    // Missing values default here: focus to 0.5, counts to 0 and strings to empty.
                    // The last unprocessed entry time alone stays null when absent.
                    assessment.Layer1State = new Layer1State
                    {
                        FocusLevel = layer1Json["focus_level"]?.Value<double>() ?? 0.5,
                        InferredImpact = RtraEnumParsing.ParseFocusImpact(layer1Json["inferred_impact"]?.Value<string>()),
                        SessionType = RtraEnumParsing.ParseSessionType(layer1Json["session_type"]?.Value<string>()),
                        ComputedAt = ParseIsoTimestamp(layer1Json["computed_at"]?.Value<string>()),
                        StalenessSeconds = layer1Json["staleness_seconds"]?.Value<int>() ?? 0,
                        LastClient = layer1Json["last_client"]?.Value<string>() ?? "",
                        LastDevice = layer1Json["last_device"]?.Value<string>() ?? "",
                        LastUnprocessedEntryAt = ParseIsoTimestampNullable(layer1Json["last_unprocessed_entry_at"]?.Value<string>())
                    };
                }

                // Parse Layer 2
                var layer2Json = root["layer2"];
                // Same rule as Layer 1: an absent or empty object leaves Layer2Data unset and
                // skips all nested parsing below.
                if (layer2Json != null && layer2Json.HasValues)
                {
                    assessment.Layer2Data = new Layer2Data
                    {
                        EntryCount = layer2Json["entry_count"]?.Value<int>() ?? 0,
                        AppCount = layer2Json["app_count"]?.Value<int>() ?? 0,
                        TotalDurationMs = layer2Json["total_duration_ms"]?.Value<long>() ?? 0,
                        AvgDurationPerAppMs = layer2Json["avg_duration_per_app_ms"]?.Value<long>() ?? 0,
                        AvgDurationPerEntryMs = layer2Json["avg_duration_per_entry_ms"]?.Value<long>() ?? 0,
                        FocusTendency = RtraEnumParsing.ParseFocusImpact(layer2Json["focus_tendency"]?.Value<string>()),
                        RawFocusLevel = layer2Json["raw_focus_level"]?.Value<double>() ?? 0,
                        NegativeRatio = layer2Json["negative_ratio"]?.Value<double>() ?? 0,
                        HasFocusNegativeApps = layer2Json["has_focus_negative_apps"]?.Value<bool>() ?? false,
                        LongestNegativeAppMs = layer2Json["longest_negative_app_ms"]?.Value<long>() ?? 0
                    };

                    // Parse dominant apps
                    var dominantAppsJson = layer2Json["dominant_apps"] as JArray;
                    // The 'as' cast yields null for a non-array value, so a wrongly typed field is
                    // skipped rather than thrown.
                    if (dominantAppsJson != null)
                    {
                        foreach (var appJson in dominantAppsJson)
                        {
                            assessment.Layer2Data.DominantApps.Add(new DominantApp
                            {
                                Source = appJson["source"]?.Value<string>() ?? "",
                                DurationMs = appJson["duration_ms"]?.Value<long>() ?? 0,
                                Impact = RtraEnumParsing.ParseFocusImpact(appJson["impact"]?.Value<string>()),
                                Client = appJson["client"]?.Value<string>(),
                                Device = appJson["device"]?.Value<string>()
                            });
                        }
                    }

                    // Parse time by client and device
                    var timeByClient = layer2Json["time_by_client"] as JObject;
                    if (timeByClient != null)
                    {
                        foreach (var prop in timeByClient.Properties())
                        {
                            // Indexer assignment overwrites on a repeated key; a non-numeric value
                            // throws and discards the whole parse.
                            assessment.Layer2Data.TimeByClient[prop.Name] = prop.Value.Value<long>();
                        }
                    }

                    var timeByDevice = layer2Json["time_by_device"] as JObject;
                    if (timeByDevice != null)
                    {
                        foreach (var prop in timeByDevice.Properties())
                        {
                            assessment.Layer2Data.TimeByDevice[prop.Name] = prop.Value.Value<long>();
                        }
                    }
                }

                // Parse blended estimation
                var estimationJson = root["estimation"];
                // An absent or empty estimation object leaves Estimation unset, along with its
                // probabilities, alerts and blending.
                if (estimationJson != null && estimationJson.HasValues)
                {
                    assessment.Estimation = new EstimationData
                    {
                        FocusLevel = estimationJson["focus_level"]?.Value<double>() ?? 0.5,
                        FocusTendency = RtraEnumParsing.ParseFocusImpact(estimationJson["focus_tendency"]?.Value<string>()),
                        ScreensinkRisk = estimationJson["screensink_risk"]?.Value<double>() ?? 0,
                        MostProbableSessionType = RtraEnumParsing.ParseSessionType(estimationJson["session_type"]?["most_probable"]?.Value<string>())
                    };

                    // Parse session type probabilities
                    var sessionTypeJson = estimationJson["session_type"];
                    if (sessionTypeJson != null)
                    {
                        // The same session_type object carries most_probable and the per-type
                        // probabilities; absent types read as 0, and the values are copied as
                        // given without normalising.
                        assessment.Estimation.SessionTypeProbabilities = new SessionTypeProbabilities
                        {
                            ScreenFree = sessionTypeJson["ScreenFree"]?.Value<double>() ?? 0,
                            ScreenSink = sessionTypeJson["ScreenSink"]?.Value<double>() ?? 0,
                            DeepWork = sessionTypeJson["DeepWork"]?.Value<double>() ?? 0,
                            ShallowWork = sessionTypeJson["ShallowWork"]?.Value<double>() ?? 0,
                            DispersedMode = sessionTypeJson["DispersedMode"]?.Value<double>() ?? 0
                        };
                    }

                    // Parse alerts
                    var alertsJson = estimationJson["alerts"] as JArray;
                    if (alertsJson != null)
                    {
                        foreach (var alertJson in alertsJson)
                        {
                            var alertStr = alertJson.Value<string>();
                            // Unknown alert names are silently dropped; Enum.TryParse is
                            // case-sensitive here and also accepts numeric strings.
                            if (Enum.TryParse<RiskAlert>(alertStr, out var alert))
                            {
                                assessment.Estimation.Alerts.Add(alert);
                            }
                        }
                    }

                    // Parse blending info
                    var blendingJson = estimationJson["blending"];
                    if (blendingJson != null)
                    {
                        // Absent blending fields become 0 or false, which cannot be told apart
                        // from a real zero weight.
                        assessment.Estimation.Blending = new BlendingInfo
                        {
                            Layer1Weight = blendingJson["layer1_weight"]?.Value<double>() ?? 0,
                            Layer2Weight = blendingJson["layer2_weight"]?.Value<double>() ?? 0,
                            MaxAdjustment = blendingJson["max_adjustment"]?.Value<double>() ?? 0,
                            Layer1Available = blendingJson["layer1_available"]?.Value<bool>() ?? false,
                            Layer2EntriesUsed = blendingJson["layer2_entries_used"]?.Value<int>() ?? 0
                        };
                    }
                }

                return assessment;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Layer2ApiService: Error parsing response");
                // Any failure discards the partly built assessment, so callers never see a
                // half-parsed result.
                return null;
            }
        }

        /// <summary>
        /// Missing and unparseable strings both give 0. DateTimeOffset.TryParse uses the current
        /// culture and assumes the local offset when the string has none.
        /// </summary>
        private static long ParseIsoTimestamp(string? iso)
        {
            if (string.IsNullOrEmpty(iso)) return 0;
            if (DateTimeOffset.TryParse(iso, out var dto))
                return dto.ToUnixTimeMilliseconds();
            return 0;
        }

        /// <summary>
        /// Nullable variant for fields where absence must stay distinguishable from epoch 0.
        /// </summary>
        private static long? ParseIsoTimestampNullable(string? iso)
        {
            if (string.IsNullOrEmpty(iso)) return null;
            if (DateTimeOffset.TryParse(iso, out var dto))
                return dto.ToUnixTimeMilliseconds();
            return null;
        }
    }
}
