using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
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
    /// Joining the StandIn collection is what lets xUnit inject the single StandInFixture, and with
    /// it the running server, into the constructor.
    /// </summary>
    [Collection("StandIn")]
    public class DashboardDataTests
    {
        /// <summary>
        /// Upper bound for every semaphore or collection wait below. An event that never comes
        /// turns into a false assertion after ten seconds.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly StandInFixture _fixture;

        public DashboardDataTests(StandInFixture fixture) => _fixture = fixture;

        private Store Store => _fixture.Server.Store;

        // A verified account signed in: its id token stored where TokenProvider reads it.
        private string SignIn(string name)
        {
            var email = name + "@dashboard.example";
            // An existing account is reused, so calling SignIn twice with the same name gives the
            // same uid.
            var account = Store.FindAccount(email) ?? Store.AddAccount(email, "secret-pw", true);
            SecureStorage.StoreToken(_fixture.Server.MintIdToken(account.Uid, 3600));
            // Drops any token the provider cached for an earlier account, so the next read picks
            // up the one just stored.
            TokenProvider.ClearCache();
            return account.Uid;
        }

        // Plain JSON to Firestore typed-value fields.
        private static JObject Fields(JObject plain) => new JObject(plain.Properties().Select(p => new JProperty(p.Name, Typed(p.Value))));

        /// <summary>
        /// Maps each JSON token type to its Firestore typed-value wrapper. Objects recurse through
        /// Fields into mapValue.fields and arrays map every element into arrayValue.values.
        /// Integers are written as strings in integerValue, dates become an ISO "o" timestampValue,
        /// and anything else becomes stringValue. For example, {"n":3} becomes
        /// {"n":{"integerValue":"3"}}.
        /// </summary>
        private static JObject Typed(JToken v) => v.Type switch
        {
            JTokenType.Object => new JObject { ["mapValue"] = new JObject { ["fields"] = Fields((JObject)v) } },
            JTokenType.Array => new JObject { ["arrayValue"] = new JObject { ["values"] = new JArray(v.Select(Typed)) } },
            JTokenType.Integer => new JObject { ["integerValue"] = v.ToString() },
            JTokenType.Float => new JObject { ["doubleValue"] = v },
            JTokenType.Date => new JObject { ["timestampValue"] = ((DateTime)v).ToString("o") },
            _ => new JObject { ["stringValue"] = v }
        };

        /// <summary>
        /// Each slot number is its position, so ("DeepWork","ScreenSink") gives
        /// [{slot:0,session_type:"DeepWork"},{slot:1,session_type:"ScreenSink"}].
        /// </summary>
        private static JArray PlainSlots(params string[] types) => new JArray(types.Select((t, i) => new JObject { ["slot"] = i, ["session_type"] = t }));

        // UserDocumentService.LastSlotsChanged's payload: last_slots' arrayValue.values.
        private static JToken Slots(params string[] types) => Typed(PlainSlots(types))["arrayValue"]["values"];

        /// <summary>
        /// The timestamp is kept as a DateTime so that Typed emits it as a timestampValue.
        /// </summary>
        private static JObject Advice(string text, DateTime utc) => new JObject { ["text"] = text, ["method"] = "nudge", ["timestamp"] = utc };

        [Fact]
        public async Task UserDocumentRaisesItsFieldsFromTheSdkPathAndAgainAfterAPatch()
        {
            // Under a comma-decimal culture (it flows to the listener's tasks and ends with this test).
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var uid = SignIn("doc");
            // One document carrying every field the service splits into separate events. The
            // flow_ratio numbers mix decimals with integers: delta:5 and deepwork_ms are stored as
            // integerValue but are asserted as 5.0 and 5400000L. The decimals are read under
            // de-DE, where a comma is the decimal separator.
            Store.SetDocument($"users/{uid}", Fields(new JObject
            {
                ["selected_coach"] = "c1",
                ["mode"] = "Work",
                ["lastAdvice"] = Advice("Take a walk", DateTime.UtcNow),
                ["follower_count"] = 3,
                ["following_count"] = 5,
                ["last_slots"] = PlainSlots("DeepWork", "ScreenSink", "ScreenSink"),
                ["flow_ratio"] = JObject.Parse("{value:62.5,ratio:0.45,delta:5,breakdown:{deepwork_ms:5400000,screensink_ms:900000},points:{total:80,selfeval_bonus:2.5}}"),
                ["group"] = JObject.Parse("{en:{avatar:'https://img.example/g.png',description:'Morning focus group'}}")
            }));
            FirestoreDbProvider.Initialize(StandInFixture.ProjectId);

            using var service = new UserDocumentService();
            UserCoachFields coach = null;
            (int, int) social = default;
            FlowRatioData flow = null;
            JToken slots = null, group = null;
            // Released only by FlowRatioChanged, so each wait covers one document snapshot. The
            // assertions after each wait rely on the other handlers of that snapshot having run by
            // then.
            var changed = new SemaphoreSlim(0);
            service.CoachFieldsChanged += c => coach = c;
            service.SocialCountsChanged += (followers, following) => social = (followers, following);
            service.LastSlotsChanged += s => slots = s;
            service.GroupChanged += g => group = g;
            service.FlowRatioChanged += f => { flow = f; changed.Release(); };
            await service.InitializeAsync(uid);

            // The first release comes from the snapshot of the seeded document.
            Assert.True(await changed.WaitAsync(Wait));
            Assert.Equal(("c1", "Work", "Take a walk"), (coach.SelectedCoachId, coach.Mode, coach.LastAdviceFields["text"]["stringValue"].ToString()));
            Assert.Equal((3, 5), social);
            Assert.Equal((62.5, 0.45, 5.0, 5400000L, 2.5), (flow.Value, flow.Ratio, flow.Delta, flow.Breakdown.DeepworkMs, flow.Points.SelfevalBonus));
            // The last two slots are both ScreenSink, so the trailing run is ScreenSink with 2
            // slots. The earlier DeepWork slot does not count.
            var streak = CurrentStreakData.FromLastSlots(slots);
            Assert.Equal((SessionType.ScreenSink, 2), (streak.SessionType, streak.SlotCount));
            Assert.Equal("Morning focus group", group["en"]["mapValue"]["fields"]["description"]["stringValue"].ToString());

            // The update mask limits the write to follower_count, so following_count keeps its
            // seeded value of 5.
            var url = $"{_fixture.Server.BaseUrl}/v1/projects/{StandInFixture.ProjectId}/databases/(default)/documents/users/{uid}?updateMask.fieldPaths=follower_count";
            using var http = new HttpClient();
            using var patch = new HttpRequestMessage(HttpMethod.Patch, url)
            {
                Content = new StringContent("{\"fields\":{\"follower_count\":{\"integerValue\":\"4\"}}}", Encoding.UTF8, "application/json")
            };
            patch.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SecureStorage.RetrieveToken());
            (await http.SendAsync(patch)).EnsureSuccessStatusCode();

            // The second release comes from the snapshot after the patch: followers go from 3 to
            // 4, and following stays at 5.
            Assert.True(await changed.WaitAsync(Wait));
            Assert.Equal((4, 5), social);
        }

        [Fact]
        public async Task TheRestFallbackListenerRaisesEveryChangeItsStreamCarries()
        {
            var uid = SignIn("stream");
            Store.SetDocument($"users/{uid}", Fields(new JObject { ["follower_count"] = 1 }));
#pragma warning disable CS0618 // FirestoreListenerV2's fallback, tested on its own
            using var listener = new FirestoreListener($"users/{uid}", "Stream");
#pragma warning restore CS0618
            // Hands each follower_count from the listener's callback to the test thread in arrival
            // order.
            var counts = new BlockingCollection<string>();
            listener.DocumentChanged += f => counts.Add((string)f["follower_count"]["integerValue"]);
            await listener.StartAsync();

            // The first value comes from the document seeded above and the next two from rewrites.
            // Each iteration takes exactly one value, so every write must produce its own event in
            // order.
            foreach (var expected in new[] { "1", "2", "3" })
            {
                if (expected != "1") Store.SetDocument($"users/{uid}", Fields(new JObject { ["follower_count"] = int.Parse(expected) }));
                Assert.True(counts.TryTake(out var count, Wait));
                Assert.Equal(expected, count);
            }
        }

        [Fact]
        public void StreakIsTheTrailingRunOfOneSessionTypeWithItsTier()
        {
            // One ScreenSink followed by four DeepWork gives a trailing run of 4 DeepWork slots.
            // The expected 60 minutes works out to 15 minutes per slot.
            var streak = CurrentStreakData.FromLastSlots(Slots("ScreenSink", "DeepWork", "DeepWork", "DeepWork", "DeepWork"));
            Assert.Equal((SessionType.DeepWork, 4, 60, StreakCategory.Positive, StreakTier.PositiveLong),
                (streak.SessionType, streak.SlotCount, streak.DurationMinutes, streak.Category, streak.Tier));
            // Eight ScreenSink slots in a row reach the negative critical tier. A single
            // ScreenFree slot stays at neutral short, and null slots give no streak at all.
            Assert.Equal(StreakTier.NegativeCritical, CurrentStreakData.FromLastSlots(Slots(Enumerable.Repeat("ScreenSink", 8).ToArray())).Tier);
            Assert.Equal(StreakTier.NeutralShort, CurrentStreakData.FromLastSlots(Slots("ScreenFree")).Tier);
            Assert.Null(CurrentStreakData.FromLastSlots(null));
        }

        [Fact]
        public async Task CoachAdviceShowsFreshAdviceAndHidesExpiredOrPreCoachChangeAdvice()
        {
            var uid = SignIn("coach");
            foreach (var id in new[] { "c1", "c2" })
            {
                // Two coach documents whose default_name values, "Coach c1" and "Coach c2", show
                // which coach the displayed advice belongs to.
                Store.SetDocument("coaches/" + id, Fields(JObject.Parse($"{{uid:'{id}',default_name:'Coach {id}',translations:[{{language:'en',tagline:'Steady'}}]}}")));
            }
            using var repo = new CoachAdviceRepository();
            CoachAdviceDisplayData shown = null;
            int expired = 0;
            repo.AdviceUpdated += d => shown = d;
            repo.AdviceExpired += () => expired++;
            repo.Initialize(uid);
            // Feeds the repository the same fields UserDocumentService raises, without a listener,
            // with the advice dated by adviceUtc.
            Task Push(string coachId, DateTime adviceUtc) => repo.OnUserFieldsChangedAsync(new UserCoachFields
            {
                SelectedCoachId = coachId, Mode = "Work", LastAdviceFields = Fields(Advice("Breathe", adviceUtc))
            });

            await Push("c1", DateTime.UtcNow.AddHours(-1));
            Assert.Equal(("Coach c1", "Breathe", "Work"), (shown.Coach.DefaultName, shown.Advice.Text, shown.UserMode));

            // Advice 13 hours old counts as expired where 1 hour did not, so AdviceExpired is
            // raised exactly once.
            await Push("c1", DateTime.UtcNow.AddHours(-13));
            Assert.Equal(1, expired);

            // Cleared so the next assertion can tell whether AdviceUpdated fired at all.
            shown = null;
            // After the switch to c2, advice dated five minutes earlier predates the change and is
            // not shown.
            await Push("c2", DateTime.UtcNow.AddMinutes(-5));
            Assert.Null(shown);
            // Advice dated one second ahead is newer than the coach change, so it is shown with
            // c2's name.
            await Push("c2", DateTime.UtcNow.AddSeconds(1));
            Assert.Equal("Coach c2", shown.Coach.DefaultName);
        }

        [Fact]
        public void CommitmentTakesTheCurrentLanguageAndFallsBackToEnglish()
        {
            // Only en and es entries exist, so Portuguese has to fall back to English.
            var group = Fields(JObject.Parse("{en:{avatar:'https://img.example/en.png',description:'Morning group'},es:{avatar:'',description:'Grupo matutino'}}"));
            var original = UserSettingsService.CurrentSettings;
            using var repo = new CommitmentRepository();
            CommitmentDisplayData shown = null;
            repo.CommitmentUpdated += d => shown = d;
            try
            {
                foreach (var (language, expected) in new[] { (AppLanguage.Spanish, "Grupo matutino"), (AppLanguage.Portuguese, "Morning group") })
                {
                    // A clone, so the original settings object stays untouched and can be restored
                    // in the finally block.
                    var settings = original.Clone();
                    settings.Language = language;
                    UserSettingsService.UpdateSettings(settings);
                    // Called after each settings change, so the description is picked using the
                    // language that is current at that moment.
                    repo.OnGroupDataChanged(group);
                    Assert.Equal(expected, shown.Description);
                }
            }
            finally
            {
                UserSettingsService.UpdateSettings(original);
            }
        }

        [Fact]
        public async Task CircleCountsOnlyKudosOfTheLast12Hours()
        {
            var uid = SignIn("circle");
            // Kudos dated 1, 11, 13 and 48 hours ago. Only the first two fall inside the last 12
            // hours, which gives the expected count of 2.
            Store.SetUserData("kudos", uid, new JArray(new[] { 1, 11, 13, 48 }.Select(h => new JObject { ["createdAt"] = DateTime.UtcNow.AddHours(-h).ToString("o") })));
            using var repo = new CircleRepository();
            CircleDisplayData data = null;
            repo.DataUpdated += d => data = d;
            await repo.InitializeAsync(uid);
            // The social counts come in separately from the kudos fetch, and the last DataUpdated
            // payload carries both.
            repo.OnSocialCountsChanged(3, 5);
            Assert.Equal((3, 5, 2), (data.FollowerCount, data.FollowingCount, data.Kudos12hCount));
        }

        [Fact]
        public async Task AppStatsClassifiesByTheFocusRulesSortsAndTotals()
        {
            var uid = SignIn("stats");
            // Each rule pairs a source pattern with a subtype pattern. code.exe with any subtype
            // counts as positive, and chrome.exe with "video" counts as negative. The doubled
            // backslashes become \. once the JSON string is parsed.
            Store.SetDocument("config/focus_rules", Fields(JObject.Parse(@"{focus_positive:[['^code\\.exe$','.*']],focus_negative:[['^chrome\\.exe$','video']]}")));
            long now = Store.NowMs(), hour = 3600000;
            ActivityRecordData Record(string source, string subtype, long begin, long end) => new() { Source = source, Subtype = subtype, Begin = begin, End = end };
            // chrome.exe runs 1 hour, code.exe 1.5 hours and notepad.exe 15 minutes, so the
            // expected totals are 1.5 hours of focus and 1 hour of limited time.
            Store.AddRecords(uid, new[]
            {
                Record("chrome.exe", "video", now - 3 * hour, now - 2 * hour),
                Record("notepad.exe", "notes", now - hour / 2, now - hour / 4),
                Record("code.exe", "App.cs", now - 2 * hour, now - hour / 2)
            });
            FirestoreDbProvider.Initialize(StandInFixture.ProjectId);
            var focusNegative = new FocusNegativeService();
            // The rules repository receives the negative-focus service, and the last assertion
            // checks that the chrome.exe/video pattern reached it.
            var rules = new FocusRulesRepository(focusNegative);
            await rules.StartAsync();
            using var repo = new AppStatsRepository();
            FocusImpactState state = null;
            repo.DataUpdated += d => state = d.State;
            await repo.InitializeAsync(uid, rules);
            rules.Stop();

            Assert.Equal(FocusImpactStateType.Success, state.Type);
            // The expected order, code, chrome, notepad, is at the same time longest-first and
            // positive, negative, neutral.
            Assert.Equal(new[] { "code.exe", "chrome.exe", "notepad.exe" }, state.AllApps.Select(a => a.PackageName));
            Assert.Equal(new[] { ImpactType.Positive, ImpactType.Negative, ImpactType.Neutral }, state.AllApps.Select(a => a.CurrentImpactType));
            Assert.Equal((hour + hour / 2, hour), (state.TotalFocusTimeMs, state.TotalLimitedTimeMs));
            Assert.True(focusNegative.IsAppFocusNegative("chrome.exe", "video"));
        }

        [Fact]
        public async Task AppStatsShowsAFetchOnlyUnderItsOwnRangeWhenTheRangeChangesMeanwhile()
        {
            var uid = SignIn("ranges");
            long now = Store.NowMs(), hour = 3600000;
            Store.AddRecords(uid, new[]
            {
                new ActivityRecordData { Source = "old.exe", Subtype = "x", Begin = now - 30 * hour, End = now - 29 * hour },
                new ActivityRecordData { Source = "new.exe", Subtype = "y", Begin = now - 2 * hour, End = now - hour }
            });
            using var repo = new AppStatsRepository();
            var shown = new List<(TimeRange Range, FocusImpactState State)>();
            // Started from inside the first DataUpdated, so the two-day fetch overlaps the one-day
            // fetch that is still running.
            Task change = null;
            bool changed = false;
            repo.DataUpdated += d =>
            {
                // Locked because DataUpdated can be raised from different fetch continuations.
                lock (shown) shown.Add((d.CurrentTimeRange, d.State));
                // The user picks two days while the first one-day fetch is still running.
                if (!changed) { changed = true; change = repo.ChangeTimeRangeAsync(TimeRange.Last2D); }
            };
            await repo.InitializeAsync(uid, null);
            // Waits for the two-day fetch to finish before the collected states are inspected.
            await change;

            var successes = shown.Where(s => s.State.Type == FocusImpactStateType.Success).ToList();
            Assert.NotEmpty(successes);
            // A success lists old.exe exactly when it was shown under Last2D. A one-day result
            // that finishes after the switch must never appear labelled as two days.
            Assert.All(successes, s => Assert.Equal(s.Range == TimeRange.Last2D, s.State.AllApps.Any(a => a.PackageName == "old.exe")));
            Assert.Equal(TimeRange.Last2D, successes.Last().Range);
        }

        [Fact]
        public async Task AppStatsReportsAFailedFetchAsARetryableError()
        {
            SignIn("stats");
            using var repo = new AppStatsRepository();
            FocusImpactState state = null;
            repo.DataUpdated += d => state = d.State;
            // The token belongs to the "stats" account while the fetch asks for another uid. The
            // failed fetch must surface as an Error state that offers a retry.
            await repo.InitializeAsync("someone-else", null);
            Assert.Equal((FocusImpactStateType.Error, true), (state.Type, state.CanRetry));
        }
    }
}
