/*
 * Listens to one user document and turns each change into typed values and events: coach selection
 * and mode, the last_slots array, follower and following counts, display name, group map and a
 * flow_ratio record. InitializeAsync hooks OnDocumentChanged to a listener on users/{userId}
 * before starting it. Each change overwrites the last-known values returned by the Get methods and
 * raises the matching event, so a late subscriber can read the current state. Values are unwrapped
 * from Firestore REST wrappers such as stringValue, integerValue and mapValue.fields, and Dispose
 * detaches and disposes the listener.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;
using lannotix.client.windows.Models;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Parsed user document fields relevant to coach persistence
    /// </summary>
    public class UserCoachFields
    {
        /// <summary>
        /// Null when selected_coach is absent or has no stringValue, whereas Mode falls back to an
        /// empty string.
        /// </summary>
        public string SelectedCoachId { get; set; }
        public string Mode { get; set; } = "";
        /// <summary>
        /// Raw JToken for the lastAdvice field's fields node.
        /// Null if no lastAdvice is stored.
        /// </summary>
        public JToken LastAdviceFields { get; set; }
    }

    /// <summary>
    /// Reads user-scoped Firestore data (selected_coach, lastAdvice) and
    /// exposes parsed state for the coach shell to consume.
    ///
    /// Also provides a real-time listener that fires callbacks
    /// when the user document changes.
    /// </summary>
    public class UserDocumentService : IDisposable
    {
        /// <summary>
        /// Created by InitializeAsync; null before that call and after Dispose.
        /// </summary>
        private FirestoreListenerV2 _listener;
        private bool _disposed;
        private UserCoachFields _lastCoachFields;
        /// <summary>
        /// Null until the first document change; after that, missing counts are stored as zero.
        /// </summary>
        private (int followerCount, int followingCount)? _lastSocialCounts;

        /// <summary>
        /// Fires when the user document changes with refreshed coach fields.
        /// </summary>
        public event Action<UserCoachFields> CoachFieldsChanged;
        /// <summary>
        /// Receives the arrayValue.values node of last_slots, or null when it is absent.
        /// </summary>
        public event Action<Newtonsoft.Json.Linq.JToken> LastSlotsChanged;
        public event Action<int, int> SocialCountsChanged;
        /// <summary>
        /// Raised with null when display_name is missing.
        /// </summary>
        public event Action<string> DisplayNameChanged;
        public event Action<lannotix.client.windows.Models.FlowRatioData> FlowRatioChanged;
        /// <summary>
        /// Receives the mapValue.fields node of group, or null.
        /// </summary>
        public event Action<JToken> GroupChanged;

        /// <summary>
        /// Starts a real-time listener on /users/{userId} document.
        /// Call this after sign-in to begin receiving coach updates.
        /// </summary>
        public async Task InitializeAsync(string userId)
        {
            Log.Information("UserDocumentService: Initializing for user {UserId}", userId);
            _listener = new FirestoreListenerV2($"users/{userId}", "UserDoc");
            _listener.DocumentChanged += OnDocumentChanged;
            await _listener.StartAsync();
            Log.Information("UserDocumentService: Initialized with real-time listener");
        }

        /// <summary>
        /// Gets the last-known coach fields from the cached document, or null if not yet loaded.
        /// </summary>
        public UserCoachFields GetLastCoachFields() => _lastCoachFields;
        public (int followerCount, int followingCount)? GetLastSocialCounts() => _lastSocialCounts;
        private Newtonsoft.Json.Linq.JToken _lastSlots;
        public Newtonsoft.Json.Linq.JToken GetLastSlots() => _lastSlots;

        private FlowRatioData _lastFlowRatio;
        public FlowRatioData GetLastFlowRatio() => _lastFlowRatio;

        /// <summary>
        /// Runs for each snapshot the listener delivers, and a null snapshot leaves every cached
        /// value as it was. Two separate try blocks mean a failure in the coach, slots, social or
        /// name dispatch is logged and flow_ratio is still parsed, and the reverse also holds.
        /// </summary>
        private void OnDocumentChanged(JObject fields)
        {
            // Prefers doubleValue over integerValue and returns null when neither exists, which
            // makes the TryParse calls below yield 0.
            string ExtractNum(JToken token)
            {
                return (string)token?["doubleValue"] ?? (string)token?["integerValue"];
            }

            if (fields == null) return;

            Log.Information("UserDocumentService: OnDocumentChanged fired — flow_ratio exists: {HasFlowRatio}",
                fields["flow_ratio"] != null);

            try
            {
                var selectedCoachId = fields["selected_coach"]?["stringValue"]?.ToString();
                var mode = fields["mode"]?["stringValue"]?.ToString() ?? "";
                // Kept as the raw fields node for consumers to read; null when lastAdvice or its
                // map is absent.
                var lastAdvicePair = fields["lastAdvice"]?["mapValue"]?["fields"];

                var coachFields = new UserCoachFields
                {
                    SelectedCoachId = selectedCoachId,
                    Mode = mode,
                    LastAdviceFields = lastAdvicePair
                };

                // Cached before the event fires, so a handler calling GetLastCoachFields sees the
                // new values.
                _lastCoachFields = coachFields;
                CoachFieldsChanged?.Invoke(coachFields);

                // last_slots
                var lastSlotsPair = fields["last_slots"]?["arrayValue"]?["values"];
                _lastSlots = lastSlotsPair;
                LastSlotsChanged?.Invoke(lastSlotsPair);

                // Social counts
                int followers = 0, following = 0;
                // A count that is missing or doesn't fit an int stays 0; for example, an
                // integerValue of "3000000000" fails int.TryParse and yields 0.
                var followersText = fields["follower_count"]?["integerValue"]?.ToString();
                if (!string.IsNullOrEmpty(followersText) && int.TryParse(followersText, out int parsedFollowers)) followers = parsedFollowers;

                var followingText = fields["following_count"]?["integerValue"]?.ToString();
                if (!string.IsNullOrEmpty(followingText) && int.TryParse(followingText, out int parsedFollowing)) following = parsedFollowing;

                _lastSocialCounts = (followers, following);
                SocialCountsChanged?.Invoke(followers, following);

                // Display name
                var displayName = fields["display_name"]?["stringValue"]?.ToString();
                DisplayNameChanged?.Invoke(displayName);
                GroupChanged?.Invoke(fields["group"]?["mapValue"]?["fields"]);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "UserDocumentService: Error dispatching document fields");
            }

            // flow_ratio (Firestore REST API wraps nested objects in mapValue.fields)
            try
            {
                // When flow_ratio is absent, the cached value becomes null and subscribers are
                // notified with null.
                var flowRatioPair = fields["flow_ratio"]?["mapValue"]?["fields"];
                if (flowRatioPair != null)
                {
                    var breakdownPair = flowRatioPair["breakdown"]?["mapValue"]?["fields"];
                    var pointsPair = flowRatioPair["points"]?["mapValue"]?["fields"];
                    // A missing key defaults to 0, but text that is not a whole number makes
                    // long.Parse throw; the catch below logs it and leaves _lastFlowRatio at its
                    // previous value.
                    long getLong(Newtonsoft.Json.Linq.JToken parent, string key)
                    {
                        var val = parent?[key]?["integerValue"]?.ToString() ?? "0";
                        return long.Parse(val);
                    }
                    
                    var breakdown = new FlowRatioBreakdown(
                        getLong(breakdownPair, "deepwork_ms"),
                        getLong(breakdownPair, "shallowwork_ms"),
                        getLong(breakdownPair, "screensink_ms"),
                        getLong(breakdownPair, "dispersedmode_ms")
                    );
                    
                    // GetNumRaw yields "0" for missing keys, and invariant culture reads "12.5" as
                    // 12.5 whatever the machine's locale.
                    var pointsBreakdown = new FlowPointsBreakdown(
                        double.Parse(GetNumRaw(pointsPair, "total"), System.Globalization.CultureInfo.InvariantCulture),
                        double.Parse(GetNumRaw(pointsPair, "screen_free_bonus"), System.Globalization.CultureInfo.InvariantCulture),
                        double.Parse(GetNumRaw(pointsPair, "checkin_bonus"), System.Globalization.CultureInfo.InvariantCulture),
                        double.Parse(GetNumRaw(pointsPair, "selfeval_bonus"), System.Globalization.CultureInfo.InvariantCulture)
                    );
                    
                    // The value may arrive as doubleValue or integerValue; if the text does not
                    // parse, TryParse leaves parsedValue at 0.
                    var valueStr = (string)flowRatioPair["value"]?["doubleValue"] 
                                   ?? (string)flowRatioPair["value"]?["integerValue"] 
                                   ?? "0";
                    double.TryParse(valueStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsedValue);
                    
                    Log.Information("UserDocumentService: flow_ratio raw value={RawValue} parsed={Parsed}", valueStr, parsedValue);
                    
                    // Parse optional trend fields — null when absent.
                    double.TryParse(ExtractNum(flowRatioPair["ratio"]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pRatio);
                    // Nullness comes from whether the key exists, not from the parse. So a present
                    // key holding neither numeric wrapper gives 0, and an absent key gives null.
                    double? ratio = flowRatioPair["ratio"] != null ? (double?)pRatio : null;

                    double.TryParse(ExtractNum(flowRatioPair["delta"]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pDelta);
                    double? delta = flowRatioPair["delta"] != null ? (double?)pDelta : null;

                    double.TryParse(ExtractNum(flowRatioPair["avg_7d"]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pAvg7d);
                    double? avg7d = flowRatioPair["avg_7d"] != null ? (double?)pAvg7d : null;

                    double.TryParse(ExtractNum(flowRatioPair["avg_month"]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double pAvgMonth);
                    double? avgMonth = flowRatioPair["avg_month"] != null ? (double?)pAvgMonth : null;

                    var flowRatio = new FlowRatioData(parsedValue, ratio, delta, avg7d, avgMonth, breakdown, pointsBreakdown);
                    Log.Information("UserDocumentService: FlowRatio parsed — value={Value}, ratio={Ratio}, delta={Delta}, points.total={Total}, points.screenFree={SF}, points.claim={Claim}, points.introspection={Intro}",
                        flowRatio.Value, flowRatio.Ratio, flowRatio.Delta,
                        flowRatio.Points.Total, flowRatio.Points.ScreenFreeBonus,
                        flowRatio.Points.CheckinBonus, flowRatio.Points.SelfevalBonus);
                    Log.Information("UserDocumentService: FlowRatio breakdown — dw={DW}ms, sw={SW}ms, ss={SS}ms, dm={DM}ms",
                        flowRatio.Breakdown.DeepworkMs, flowRatio.Breakdown.ShallowworkMs,
                        flowRatio.Breakdown.ScreensinkMs, flowRatio.Breakdown.DispersedmodeMs);
                    // Cached before the event, matching the coach fields, so handlers reading
                    // GetLastFlowRatio see this record.
                    _lastFlowRatio = flowRatio;
                    FlowRatioChanged?.Invoke(flowRatio);
                }
                else
                {
                    _lastFlowRatio = null;
                    FlowRatioChanged?.Invoke(null);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "UserDocumentService: Failed to parse flow_ratio");
            }
        }

        /// <summary>
        /// Returns the doubleValue text, else the integerValue text, else "0". Unlike ExtractNum it
        /// never returns null, so double.Parse always receives a string.
        /// </summary>
        internal static string GetNumRaw(Newtonsoft.Json.Linq.JToken parent, string key) =>
            (string)parent?[key]?["doubleValue"] ??
            (string)parent?[key]?["integerValue"] ?? "0";

        /// <summary>
        /// Repeated calls return at once; the handler is detached before the listener is disposed
        /// and the field cleared.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_listener != null)
            {
                _listener.DocumentChanged -= OnDocumentChanged;
                _listener.Dispose();
                _listener = null;
            }
            Log.Information("UserDocumentService: Disposed");
        }
    }
}
