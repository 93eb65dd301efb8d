/*
 * Keeps the state needed to show the selected coach's latest advice, and tells listeners when it
 * appears, changes or stops being showable. OnUserFieldsChangedAsync takes the user's coach
 * choice, mode and raw last-advice fields, parses the advice, and fetches the coach document from
 * the Firestore REST API when the coach changed or isn't loaded yet. It then calls EmitState.
 * EmitState and a one-minute timer both decide visibility through CanShow and raise AdviceUpdated,
 * AdviceExpired or TimestampTick. Initialize must run first to record the user and start the
 * timer, and Dispose stops it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Google.Cloud.Firestore.V1;
using Newtonsoft.Json.Linq;
using lannotix.client.windows.Models;
using Serilog;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// Manages coach advice display data and lifecycle.
    /// Combines data from: last_advice on user doc, coach doc, and user fields.
    /// Refreshes every 60s for relative timestamp updates and 12-hour expiry.
    /// </summary>
    public class CoachAdviceRepository : IDisposable
    {
        // Firestore REST endpoint, read with the user's bearer token.
        private static readonly string FIRESTORE_BASE =
            AppConfig.ServiceUrl($"https://firestore.googleapis.com/v1/projects/{AppConfig.GetFirebaseProjectId()}/databases/(default)/documents");
        /// <summary>
        /// Tick period of the refresh timer; each tick re-emits showable advice so text built by
        /// GetRelativeTimestamp can advance minute by minute.
        /// </summary>
        private const int TIMESTAMP_REFRESH_MS = 60000; // 1 minute

        // Shared across the whole process.
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Set by Initialize; while null or empty, OnUserFieldsChangedAsync ignores every update.
        /// </summary>
        private string _userId;
        private Timer _timestampRefreshTimer;
        private readonly object _lock = new object();
        private bool _disposed;

        // Current state
        private string _userMode = "";
        private LastAdvice _lastAdvice;
        private Coach _coach;
        private string _selectedCoachId;
        /// <summary>
        /// True after AdviceUpdated has fired with no AdviceExpired since, so AdviceExpired fires
        /// once per transition instead of on every hidden update.
        /// </summary>
        private bool _wasDisplayable;
        /// <summary>
        /// Set to the current UTC time only when switching from one coach to another, not on the
        /// first selection; MinValue turns off the advice cut-off in CanShow.
        /// </summary>
        private DateTime _coachChangeTimestamp = DateTime.MinValue;

        // Events
        public event Action<CoachAdviceDisplayData> AdviceUpdated;
        public event Action AdviceExpired;
        public event Action TimestampTick;

        public CoachAdviceRepository()
        {
        }

        /// <summary>
        /// Must run before OnUserFieldsChangedAsync, which returns early while no user id is set;
        /// it only stores the id and starts the refresh timer, and loads nothing itself.
        /// </summary>
        public void Initialize(string userId)
        {
            _userId = userId;
            Log.Information("CoachAdviceRepository: Initializing for user {UserId}", userId);
            StartTimers();
            Log.Information("CoachAdviceRepository: Initialized (awaiting user data from UserDocumentService)");
        }

        /// <summary>Called by UserDocumentService when extracted user fields change.</summary>
        public async Task OnUserFieldsChangedAsync(UserCoachFields data)
        {
            if (string.IsNullOrEmpty(_userId)) return;

            try
            {
                var coachId = data.SelectedCoachId;
                var mode = data.Mode;
                LastAdvice newAdvice = null;

                if (data.LastAdviceFields != null)
                    newAdvice = ParseLastAdvice(data.LastAdviceFields);

                bool coachChanged = false;
                // An empty id never counts as a change, so _coach and the cut-off time stay as
                // they were; _selectedCoachId is still overwritten with the empty value below, and
                // CanShow then returns false.
                if (!string.IsNullOrEmpty(coachId) && coachId != _selectedCoachId)
                {
                    coachChanged = true;
                    if (!string.IsNullOrEmpty(_selectedCoachId)) _coachChangeTimestamp = DateTime.UtcNow;
                    // Clearing the old coach forces the fetch below and keeps the previous coach's
                    // details from being shown with the new selection.
                    _coach = null;
                    Log.Information("CoachAdviceRepository: Coach changed from {Old} to {New}",
                        _selectedCoachId ?? "(none)", coachId);
                }

                _selectedCoachId = coachId;
                _userMode = mode;

                // Fetch coach doc if needed
                if (!string.IsNullOrEmpty(coachId) && (coachChanged || _coach == null))
                {
                    // With no token or a failed fetch, _coach stays null and nothing is shown; the
                    // next update retries because _coach == null still triggers the fetch.
                    var tokenProvider = new TokenProvider();
                    var token = await tokenProvider.GetValidTokenAsync();
                    if (!string.IsNullOrEmpty(token))
                    {
                        var coachDoc = await FetchFirestoreDocument(
                            $"{FIRESTORE_BASE}/coaches/{coachId}", token);
                        if (coachDoc != null)
                            _coach = ParseCoach(coachDoc, coachId);
                    }
                }

                // The advice is replaced even when the update has no last-advice fields, so their
                // absence clears it. This runs after the awaits, so the new advice is judged
                // against the coach just loaded.
                lock (_lock) { _lastAdvice = newAdvice; }
                EmitState();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CoachAdviceRepository: Error processing user fields");
            }
        }

        private void EmitState()
        {
            LastAdvice advice;
            lock (_lock) { advice = _lastAdvice; }

            // AdviceUpdated fires on every call that passes CanShow, not only when something
            // changed; AdviceExpired fires only if the previous outcome was shown.
            if (CanShow(advice))
            {
                _wasDisplayable = true;
                var data = new CoachAdviceDisplayData
                {
                    Coach = _coach,
                    Advice = advice,
                    UserMode = _userMode
                };
                AdviceUpdated?.Invoke(data);
            }
            else if (_wasDisplayable)
            {
                _wasDisplayable = false;
                AdviceExpired?.Invoke();
            }
        }

        /// <summary>
        /// Requires all three parts: advice still displayable, coach details loaded and a coach
        /// selected. Advice from before the last coach change is suppressed.
        /// </summary>
        private bool CanShow(LastAdvice advice)
        {
            // Example: if the coach was switched at 10:00 UTC, advice stamped 09:55 stays hidden,
            // while advice stamped 10:00 or later passes this last check.
            return advice != null && advice.IsDisplayable
                   && _coach != null && !string.IsNullOrEmpty(_selectedCoachId)
                   && !(_coachChangeTimestamp > DateTime.MinValue && advice.TimestampUtc < _coachChangeTimestamp);
        }

        //  REST Helpers 

        private static async Task<JObject> FetchFirestoreDocument(string url, string token)
        {
            try
            {
                // Headers are set on each request; the static _httpClient carries no per-user
                // header.
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", $"Bearer {token}");
                request.Headers.Add("User-Agent", "ZallenixApp-CoachAdvice/1.0");

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

                // A non-success status and any thrown error, including the 15-second timeout or
                // unparseable JSON, both yield null, so callers only need to check for null.
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("CoachAdviceRepository: Firestore returned {StatusCode} for {Url}",
                        response.StatusCode, url);
                    return null;
                }

                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JObject.Parse(content);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CoachAdviceRepository: Failed to fetch {Url}", url);
                return null;
            }
        }

        /// <summary>
        /// Reads Firestore's typed-value encoding, where each field is an object keyed by its type,
        /// such as stringValue; missing text or method become empty strings.
        /// </summary>
        private static LastAdvice ParseLastAdvice(JToken adviceFields)
        {
            var advice = new LastAdvice
            {
                Text = adviceFields["text"]?["stringValue"]?.ToString() ?? "",
                Method = adviceFields["method"]?["stringValue"]?.ToString() ?? ""
            };

            var tsField = adviceFields["timestamp"];
            if (tsField != null)
            {
                // ISO 8601 timestampValue
                var isoValue = tsField["timestampValue"]?.ToString();
                // timestampValue is used when present and non-empty, and integerValue only
                // otherwise; a value that fails to parse leaves TimestampUtc as the new LastAdvice
                // had it.
                if (!string.IsNullOrEmpty(isoValue))
                {
                    // RoundtripKind keeps a trailing Z as UTC, so ToUniversalTime doesn't shift
                    // it; an explicit offset such as +02:00 is converted to the same instant in
                    // UTC.
                    if (DateTime.TryParse(isoValue, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                    {
                        advice.TimestampUtc = dt.ToUniversalTime();
                    }
                }
                else
                {
                    // Epoch integerValue (fallback)
                    var intValue = tsField["integerValue"]?.ToString();
                    if (!string.IsNullOrEmpty(intValue) && long.TryParse(intValue, out var epochMs))
                    {
                        // Read as milliseconds since the Unix epoch: 5000 becomes five seconds
                        // past the epoch, in UTC.
                        advice.TimestampUtc = DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime;
                    }
                }
            }

            return advice;
        }

        /// <summary>
        /// Without a fields object the result holds only the requested id; a stored uid takes
        /// precedence over the id used in the URL.
        /// </summary>
        private static Coach ParseCoach(JObject doc, string coachId)
        {
            var fields = doc["fields"];
            if (fields == null) return new Coach { Uid = coachId };

            var coach = new Coach
            {
                Uid = fields["uid"]?["stringValue"]?.ToString() ?? coachId,
                DefaultName = fields["default_name"]?["stringValue"]?.ToString() ?? ""
            };

            // Parse types array
            var typesArray = fields["type"]?["arrayValue"]?["values"];
            if (typesArray != null)
            {
                // Entries without a string value are dropped instead of kept as empty strings.
                coach.Types = typesArray
                    .Select(v => v["stringValue"]?.ToString() ?? "")
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            }

            // Parse translations array
            var translationsArray = fields["translations"]?["arrayValue"]?["values"];
            if (translationsArray != null)
            {
                foreach (var tVal in translationsArray)
                {
                    // Translation entries that aren't maps are skipped; missing keys inside a map
                    // become empty strings.
                    var mapFields = tVal["mapValue"]?["fields"];
                    if (mapFields == null) continue;

                    coach.Translations.Add(new CoachTranslation
                    {
                        Language = mapFields["language"]?["stringValue"]?.ToString() ?? "",
                        Description = mapFields["description"]?["stringValue"]?.ToString() ?? "",
                        Quote = mapFields["quote"]?["stringValue"]?.ToString() ?? "",
                        Tagline = mapFields["tagline"]?["stringValue"]?.ToString() ?? ""
                    });
                }
            }

            Log.Information("CoachAdviceRepository: Parsed coach '{Name}' with {TransCount} translations",
                coach.DefaultName, coach.Translations.Count);
            return coach;
        }

        //  Timer 

        private void StartTimers()
        {
            // With AutoReset the handler runs every minute on a thread-pool thread until Dispose
            // stops it, so listeners receive these events on that thread.
            _timestampRefreshTimer = new Timer(TIMESTAMP_REFRESH_MS);
            _timestampRefreshTimer.Elapsed += OnTimestampRefreshElapsed;
            _timestampRefreshTimer.AutoReset = true;
            _timestampRefreshTimer.Start();
        }

        /// <summary>
        /// Expiry here looks only at the advice itself: if it stopped being displayable while last
        /// shown, AdviceExpired fires and this tick raises neither AdviceUpdated nor TimestampTick.
        /// Hidden for any other reason, nothing but TimestampTick fires.
        /// </summary>
        private void OnTimestampRefreshElapsed(object sender, ElapsedEventArgs e)
        {
            LastAdvice advice;
            lock (_lock) { advice = _lastAdvice; }

            // Check for expiry (crossed 12h threshold)
            if (advice != null && !advice.IsDisplayable && _wasDisplayable)
            {
                _wasDisplayable = false;
                AdviceExpired?.Invoke();
                return;
            }

            // Re-emit with updated relative timestamp, under the same rules as EmitState
            if (CanShow(advice))
            {
                var data = new CoachAdviceDisplayData
                {
                    Coach = _coach,
                    Advice = advice,
                    UserMode = _userMode
                };
                AdviceUpdated?.Invoke(data);
            }

            // Raised on every tick that wasn't an expiry, whether or not advice is shown.
            TimestampTick?.Invoke();
        }

        /// <summary>Relative time formatting: "just now", "12 min ago", "2 hours ago", etc.</summary>
        public static string GetRelativeTimestamp(DateTime utcTimestamp)
        {
            // Whole units are truncated: 59.9 minutes gives "59 min ago", 90 minutes "1 hour ago",
            // 150 minutes "2 hours ago"; a future timestamp gives a negative span and reads as
            // just now. Each branch hands LocalizationService one text per language to choose
            // from.
            var elapsed = DateTime.UtcNow - utcTimestamp;

            if (elapsed.TotalMinutes < 1)
                return LocalizationService.GetLocalizedText("just now", "justo ahora", "agora mesmo");
            if (elapsed.TotalMinutes < 60)
            {
                int min = (int)elapsed.TotalMinutes;
                return LocalizationService.GetLocalizedText($"{min} min ago", $"hace {min} min", $"ha {min} min");
            }
            int hours = (int)elapsed.TotalHours;
            if (hours == 1)
                return LocalizationService.GetLocalizedText("1 hour ago", "hace 1 hora", "ha 1 hora");
            return LocalizationService.GetLocalizedText($"{hours} hours ago", $"hace {hours} horas", $"ha {hours} horas");
        }

        //  Dispose 

        public void Dispose()
        {
            // Repeat calls return at once; only the timer is stopped, unhooked and released, and
            // event subscribers stay attached.
            if (_disposed) return;
            _disposed = true;

            if (_timestampRefreshTimer != null)
            {
                _timestampRefreshTimer.Stop();
                _timestampRefreshTimer.Elapsed -= OnTimestampRefreshElapsed;
                _timestampRefreshTimer.Dispose();
                _timestampRefreshTimer = null;
            }

            Log.Information("CoachAdviceRepository: Disposed");
        }
    }
}
