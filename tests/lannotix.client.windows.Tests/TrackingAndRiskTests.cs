using lannotix.client.windows.Models;
using lannotix.client.windows.Models.Rtra;
using lannotix.client.windows.Services;
using lannotix.client.windows.Services.Rtra;
using Newtonsoft.Json.Linq;
using ServiceStandIn;
using Xunit;

namespace lannotix.client.windows.Tests
{
    /// <summary>
    /// Wraps TestAdaptiveWarning.RunTests in one xUnit fact, which passes when that call returns
    /// without throwing.
    /// </summary>
    public class AdaptiveWarningTests
    {
        [Fact]
        public void AdaptiveWarningChecksPass() => TestAdaptiveWarning.RunTests();
    }

    /// <summary>
    /// Joining the StandIn collection makes xUnit run these tests one at a time and hand them the
    /// StandInFixture. They all mutate the same server store, secure storage and static services.
    /// </summary>
    [Collection("StandIn")]
    public class TrackingAndRiskTests
    {
        private const string Uid = "u-rtra";
        private readonly Store _store;

        /// <summary>
        /// xUnit builds a new instance per test. An existing account for the uid is reused, so
        /// repeated runs don't add duplicates. The token is issued for 3600 seconds, and clearing
        /// the cache makes the next request read it.
        /// </summary>
        public TrackingAndRiskTests(StandInFixture fixture)
        {
            _store = fixture.Server.Store;
            var account = _store.FindAccountByUid(Uid) ?? _store.AddAccount("rtra@example.com", "secret-rtra", true, Uid);
            SecureStorage.StoreToken(_store.IssueIdToken(account, 3600));
            TokenProvider.ClearCache();
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// One rules repository feeds both the local engine and the orchestrator, so both judge
        /// records against the same patterns.
        /// </summary>
        private static Layer3StateManager NewManager(FocusRulesRepository rules, DataManager data) =>
            Layer3StateManager.CreateInstance(new RiskAssessmentOrchestrator(new Layer3LocalEngine(rules), new Layer2ApiService(), rules), data);

        [Fact]
        public void TrackerSamplesBecomeSealedRecordsWithAnIdleFragment()
        {
            var data = new DataManager("tracker-" + Guid.NewGuid());
            var focus = new FocusNegativeService();
            // A single pattern pair whose first item anchors the process name chrome.exe; the
            // chrome samples below are expected to be flagged.
            focus.UpdatePatterns(new List<string[]> { new[] { @"^chrome\.exe$", "^Facebook$" } });
            using var manager = NewManager(new FocusRulesRepository(focus), data);
            var evaluator = new AppFocusEvaluator(focus);
            var warnings = new List<bool>();
            evaluator.OnFocusStatusChanged += warnings.Add;
            var tracker = new ActivityTracker(data, evaluator);
            // Starting ten minutes back keeps every sample timestamp, up to minute 6, in the past.
            var t0 = DateTimeOffset.UtcNow.AddMinutes(-10);

            tracker.ProcessSample("code.exe", "a.cs", TimeSpan.Zero, t0);
            tracker.ProcessSample("code.exe", "a.cs", TimeSpan.FromSeconds(20), t0.AddSeconds(30));
            tracker.ProcessSample("chrome.exe", "Facebook - Google Chrome", TimeSpan.Zero, t0.AddMinutes(1));
            // Three idle minutes reported at minute 5 are expected to open an idle record
            // backdated to minute 2 (5 − 3). The 20 idle seconds at 30 s leave code.exe open.
            tracker.ProcessSample("chrome.exe", "Facebook - Google Chrome", TimeSpan.FromMinutes(3), t0.AddMinutes(5));
            tracker.ProcessSample("code.exe", "b.cs", TimeSpan.Zero, t0.AddMinutes(6));

            // Only sealed records are stored; the still-open b.cs sample shows up through
            // GetCurrentApp instead.
            var records = data.LoadRecords();
            Assert.Equal(new[] { "code.exe", "chrome.exe", ActivityTracker.IdleSource }, records.Select(r => r.Source));
            // Integer division by 60000 turns each begin into whole minutes after t0: 0, 1 and 2.
            Assert.Equal(new long[] { 0, 1, 2 }, records.Select(r => (r.Begin - t0.ToUnixTimeMilliseconds()) / 60000));
            Assert.Equal(t0.AddMinutes(6).ToUnixTimeMilliseconds(), records[2].End);
            Assert.Equal(("code.exe", "b.cs"), (manager.GetCurrentApp().source, manager.GetCurrentApp().subtype));
            // The evaluator reported true on entering chrome and false on leaving it.
            Assert.Equal(new[] { true, false }, warnings);
        }

        [Fact]
        public async Task ASubmissionReachesTheIngestFunctionAndAFailedOneKeepsTheRecordsUnsent()
        {
            var data = new DataManager(Uid);
            for (int i = 1; i <= 3; i++)
                data.AddRecord(new ActivityRecord { Source = "notepad.exe", Subtype = "sent-" + i, Begin = Now - 2000 * i, End = Now - 1000 * i });
            var before = Properties.Settings.Default.LastSubmissionTime;
            var token = SecureStorage.RetrieveToken();

            // The unsigned token names an unknown subject but has a valid expiry an hour ahead.
            // The submission should fail, store nothing and leave LastSubmissionTime unchanged.
            SecureStorage.StoreToken(Store.UnsignedJwt(new JObject { ["sub"] = "nobody", ["exp"] = Now / 1000 + 3600 }));
            TokenProvider.ClearCache();
            Assert.False(await data.SubmitPendingAsync());
            Assert.DoesNotContain(_store.GetRecords(Uid), r => r.Subtype.StartsWith("sent-"));
            Assert.Equal(before, Properties.Settings.Default.LastSubmissionTime);

            SecureStorage.StoreToken(token);
            TokenProvider.ClearCache();
            Assert.True(await data.SubmitPendingAsync());
            // The filter ignores records other tests stored for this uid, and the order is
            // expected to match the order added.
            Assert.Equal(new[] { "sent-1", "sent-2", "sent-3" }, _store.GetRecords(Uid).Select(r => r.Subtype).Where(s => s.StartsWith("sent-")));
            Assert.True(Properties.Settings.Default.LastSubmissionTime > before);
        }

        [Fact]
        public async Task TheStateOverAFocusNegativeAppFollowsTheMergeRules()
        {
            FirestoreDbProvider.Initialize(StandInFixture.ProjectId);
            // The rules use Firestore's typed-value JSON: one pair matching chrome.exe and the
            // subtype video.
            _store.SetDocument("config/focus_rules", JObject.Parse(@"{ focus_negative: { arrayValue: { values: [
                { arrayValue: { values: [ { stringValue: '^chrome\\.exe$' }, { stringValue: 'video' } ] } } ] } } }"));
            var rules = new FocusRulesRepository(new FocusNegativeService());
            // The rules are loaded before the manager is built and stopped once the engine check
            // below has run.
            await rules.StartAsync();
            // Layer 2's server estimate: neutral focus, risk 0.3, ShallowWork most probable.
            _store.SetUserData("risk", Uid, JObject.Parse(@"{ estimation: { focus_level: 0.5, focus_tendency: 'FocusNeutral', screensink_risk: 0.3,
                session_type: { most_probable: 'ShallowWork', ShallowWork: 0.6, ScreenSink: 0.4 }, blending: { layer1_weight: 0.2 } } }"));
            var data = new DataManager("rtra-" + Guid.NewGuid());
            // About six minutes of focus-negative activity, ending one second ago.
            data.AddRecord(new ActivityRecord { Source = "chrome.exe", Subtype = "video", Begin = Now - 360000, End = Now - 1000 });
            using var manager = NewManager(rules, data);

            await manager.InitializeAsync(Uid);
            var state = manager.GetCurrentState();
            // A record that began well before the window counts only its part inside it.
            var windowMs = ScreenSinkRiskConfigService.GetConfig().FocusEngine.WindowMinutes * 60000L;
            // The record spans three windows. The range allows for time passing between the Now
            // reads here and the engine's own clock.
            var longRecord = new ActivityRecord { Source = "chrome.exe", Subtype = "video", Begin = Now - 3 * windowMs, End = Now };
            var longAssessment = new Layer3LocalEngine(rules).ComputeAssessment(new List<ActivityRecord> { longRecord });
            rules.Stop();
            Assert.InRange(longAssessment.NegativeTimeMs, windowMs - 1000, windowMs);

            Assert.Equal(Layer3StateType.Ready, state.Type);
            Assert.True(state.Unified.Layer2Available);
            Assert.Equal(FocusImpact.FocusNegative, state.Layer3.FocusTendency);
            // Local risk above the high-probability threshold wins over the server's 30, and grows with the
            // negative minutes (capped at 100); L3's sustained type overrides a fresh estimate that leans on layer 2.
            Assert.Equal(100, state.Unified.ScreenSinkProbability);
            Assert.Equal(SessionType.ScreenSink, state.Unified.SessionType);
        }

        [Fact]
        public async Task RemoteConfigIsAppliedAndCachedButARiskConfigFailingValidateLeavesThePreviousOne()
        {
            FirestoreDbProvider.Initialize(StandInFixture.ProjectId);
            // The original document and config are kept so the finally block can restore them and
            // the Same check can compare against them.
            var original = _store.GetDocument("config/global");
            var previous = ScreenSinkRiskConfigService.GetConfig();
            // Batch size 7 should be applied, while a zero-minute window is expected to fail
            // validation.
            _store.SetDocument("config/global", JObject.Parse(@"{
                urls: { mapValue: { fields: { limits: { mapValue: { fields: { maxActivityRecordsPerBatch: { integerValue: '7' } } } } } } },
                screensink_risk: { mapValue: { fields: { focusEngine: { mapValue: { fields: { windowMinutes: { integerValue: '0' } } } } } } } }"));
            try
            {
                await GlobalConfigListener.StartAsync();
                Assert.Equal(7, GlobalConfigService.GetBatchSize());
                // The written document has no ingest URL, yet the URL is still expected to end
                // with /ingestDataFunction.
                Assert.EndsWith("/ingestDataFunction", GlobalConfigService.GetIngestDataUrl());
                Assert.Same(previous, ScreenSinkRiskConfigService.GetConfig());

                // The cached copy is taken at the next start while it is younger than MaxConfigCacheHours (24).
                GlobalConfigService.Initialize();
                Assert.Equal(7, GlobalConfigService.GetBatchSize());
                var cache = AppDataPaths.GetFile("global_config.json");
                var cached = JObject.Parse(File.ReadAllText(cache));
                // Backdating the cache 25 hours puts it past the 24-hour limit, so the next
                // Initialize drops it and the batch size reverts to 50.
                cached["LastCachedAt"] = DateTimeOffset.UtcNow.AddHours(-25).ToUnixTimeMilliseconds();
                File.WriteAllText(cache, cached.ToString());
                GlobalConfigService.Initialize();
                Assert.Equal(50, GlobalConfigService.GetBatchSize());
            }
            finally
            {
                // Cleanup stops the listener, puts back the original or an empty document, deletes
                // the cache and reinitializes, so later tests start from defaults.
                GlobalConfigListener.Stop();
                _store.SetDocument("config/global", original ?? new JObject());
                File.Delete(AppDataPaths.GetFile("global_config.json"));
                GlobalConfigService.Initialize();
            }
        }
    }
}
