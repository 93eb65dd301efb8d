// Stands in for the app's cloud functions: app stats (/getAppStatsFunction), real-time risk
// (/getRealTimeRiskAssessmentFunction), kudos (/api/circle/kudos/received), custom token (/getCustomToken...) and
// ingest (/ingestDataFunction). Each answers for the user of the bearer id token, from the stored records (seeded or
// ingested), the user's risk state and kudos, and the config/focus_rules document.
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using MessagePack;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    internal static class FunctionRoutes
    {
        private static readonly string[] Impacts = { "positive", "negative", "neutral" };

        public static bool TryHandle(StandInServer server, HttpListenerContext ctx, string path)
        {
            Action<Store, HttpListenerContext, string> handler = path switch
            {
                "/getAppStatsFunction" => AppStats,
                "/getRealTimeRiskAssessmentFunction" => RiskAssessment,
                "/api/circle/kudos/received" => Kudos,
                "/ingestDataFunction" => Ingest,
                _ when path.StartsWith("/getCustomToken") => CustomToken,
                _ => null
            };
            if (handler == null) return false;

            var uid = server.Store.UidForIdToken(Http.Bearer(ctx)) ?? throw Failure(401, "Unauthorized");
            var asked = ctx.Request.QueryString["userid"];
            if (!string.IsNullOrEmpty(asked) && asked != uid) throw Failure(403, "Forbidden: userid is not the caller's");
            handler(server.Store, ctx, uid);
            return true;
        }

        private static HttpError Failure(int status, string message) =>
            new HttpError(status, new JObject { ["success"] = false, ["message"] = message, ["recordsPersisted"] = 0 });

        // Per app in [from, to] (client local time): total ms and, per local hour of day, ms by focus impact.
        private static void AppStats(Store store, HttpListenerContext ctx, string uid)
        {
            var q = ctx.Request.QueryString;
            long from = LocalMs(q["from"]) ?? long.MinValue, to = LocalMs(q["to"]) ?? long.MaxValue;
            int top = int.TryParse(q["topAppsCount"], out var n) ? n : 10;
            var rules = new Rules(store);
            var apps = new Dictionary<string, SortedDictionary<int, double[]>>();
            foreach (var r in store.GetRecords(uid))
            {
                long begin = Math.Max(r.Begin, from), end = Math.Min(r.End, to);
                var impact = rules.Classify(r.Source, r.Subtype);
                if (end <= begin || impact == null) continue;
                if (!apps.TryGetValue(r.Source ?? "", out var hours)) apps[r.Source ?? ""] = hours = new SortedDictionary<int, double[]>();
                int hour = DateTimeOffset.FromUnixTimeMilliseconds(begin).ToLocalTime().Hour;
                if (!hours.TryGetValue(hour, out var sums)) hours[hour] = sums = new double[3];
                sums[Array.IndexOf(Impacts, impact)] += end - begin;
            }
            var data = apps.Select(a => (Source: a.Key, Hours: a.Value, Total: (long)a.Value.Values.Sum(s => s.Sum())))
                .OrderByDescending(a => a.Total).Take(top)
                .Select(a => new JObject
                {
                    ["source"] = a.Source,
                    ["total_q"] = a.Total,
                    ["data"] = new JArray(a.Hours.Select(h => new JObject
                    {
                        ["activity_time"] = h.Key,
                        ["positive_impact"] = h.Value[0],
                        ["negative_impact"] = h.Value[1],
                        ["neutral_impact"] = h.Value[2],
                        ["most_impact"] = Impacts[Array.IndexOf(h.Value, h.Value.Max())]
                    }))
                });
            Http.Json(ctx, 200, new JObject { ["success"] = true, ["data"] = new JArray(data) });
        }

        // The user's stored layer1/estimation blocks, with layer2 computed from the records of the last windowMinutes.
        private static void RiskAssessment(Store store, HttpListenerContext ctx, string uid)
        {
            int window = int.TryParse(ctx.Request.QueryString["windowMinutes"], out var w) && w > 0 ? w : 7;
            long now = Store.NowMs(), start = now - window * 60000L;
            var rules = new Rules(store);
            var entries = store.GetRecords(uid)
                .Select(r => (Source: r.Source ?? "", Impact: rules.Classify(r.Source, r.Subtype), Ms: Math.Min(r.End, now) - Math.Max(r.Begin, start)))
                .Where(e => e.Ms > 0 && e.Impact != null).ToList();
            var answer = store.GetUserData("risk", uid) as JObject ?? new JObject();
            answer["timestamp"] = DateTime.UtcNow.ToString("o");
            answer["time_window_minutes"] = window;
            answer["layer2"] = entries.Count == 0 ? new JObject() : Layer2(entries);
            Http.Json(ctx, 200, answer);
        }

        private static JObject Layer2(List<(string Source, string Impact, long Ms)> entries)
        {
            long total = entries.Sum(e => e.Ms);
            double Share(string impact) => entries.Where(e => e.Impact == impact).Sum(e => e.Ms) / (double)total;
            var apps = entries.GroupBy(e => e.Source)
                .Select(g => (Source: g.Key, Impact: g.GroupBy(e => e.Impact).OrderByDescending(i => i.Sum(e => e.Ms)).First().Key, Ms: g.Sum(e => e.Ms)))
                .OrderByDescending(a => a.Ms).ToList();
            var negative = apps.Where(a => a.Impact == "negative").ToList();
            return new JObject
            {
                ["entry_count"] = entries.Count,
                ["app_count"] = apps.Count,
                ["total_duration_ms"] = total,
                ["avg_duration_per_app_ms"] = total / apps.Count,
                ["avg_duration_per_entry_ms"] = total / entries.Count,
                ["focus_tendency"] = FocusImpact(Impacts.OrderByDescending(Share).First()),
                ["raw_focus_level"] = Share("positive") + Share("neutral") / 2,
                ["negative_ratio"] = Share("negative"),
                ["has_focus_negative_apps"] = negative.Count > 0,
                ["longest_negative_app_ms"] = negative.Count > 0 ? negative.Max(a => a.Ms) : 0,
                ["dominant_apps"] = new JArray(apps.Take(5).Select(a => new JObject
                {
                    ["source"] = a.Source,
                    ["duration_ms"] = a.Ms,
                    ["impact"] = FocusImpact(a.Impact)
                }))
            };
        }

        private static void Kudos(Store store, HttpListenerContext ctx, string uid)
        {
            int limit = int.TryParse(ctx.Request.QueryString["limit"], out var l) && l > 0 ? l : 100;
            var kudos = (store.GetUserData("kudos", uid) ?? new JArray())
                .OrderByDescending(k => DateTimeOffset.TryParse((string)k["createdAt"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : DateTimeOffset.MinValue)
                .Take(limit);
            Http.Json(ctx, 200, new JObject { ["success"] = true, ["data"] = new JArray(kudos) });
        }

        private static void CustomToken(Store store, HttpListenerContext ctx, string uid)
        {
            long now = Store.NowMs() / 1000;
            var token = Store.UnsignedJwt(new JObject
            {
                ["iss"] = "service-stand-in",
                ["sub"] = "service-stand-in",
                ["aud"] = "https://identitytoolkit.googleapis.com/google.identity.identitytoolkit.v1.IdentityToolkit",
                ["uid"] = uid,
                ["iat"] = now,
                ["exp"] = now + 3600
            });
            Http.Json(ctx, 200, new JObject { ["customToken"] = token });
        }

        // Body: the MessagePack list of ActivityRecord, each an array [source, subtype, begin, end, intensity, timezone].
        private static void Ingest(Store store, HttpListenerContext ctx, string uid)
        {
            List<ActivityRecordData> records;
            try
            {
                var options = MessagePackSerializerOptions.Standard.WithCompression(MessagePackCompression.Lz4BlockArray);
                records = ((object[])MessagePackSerializer.Deserialize<object>(Http.ReadBytes(ctx), options))
                    .Cast<object[]>()
                    .Select(f => new ActivityRecordData
                    {
                        Source = f[0] as string,
                        Subtype = f[1] as string,
                        Begin = Convert.ToInt64(f[2]),
                        End = Convert.ToInt64(f[3]),
                        WorkingIntensity = Convert.ToDouble(f[4]),
                        UserTimezone = Convert.ToInt32(f[5])
                    }).ToList();
            }
            catch (Exception ex)
            {
                throw Failure(400, "Unreadable records: " + ex.Message);
            }
            store.AddRecords(uid, records);
            Http.Json(ctx, 200, new JObject { ["success"] = true, ["message"] = $"{records.Count} records persisted", ["recordsPersisted"] = records.Count });
        }

        private static string FocusImpact(string impact) => "Focus" + char.ToUpperInvariant(impact[0]) + impact.Substring(1);

        private static long? LocalMs(string text) =>
            DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t)
                ? new DateTimeOffset(t).ToUnixTimeMilliseconds() : null;

        // The config/focus_rules document: lists of [source regex, subtype regex] pairs per impact; the first match
        // wins, in the order ignore, focus_negative, focus_positive, focus_neutral; no match is neutral.
        private class Rules
        {
            private readonly List<(string Impact, Regex Source, Regex Subtype)> _rules = new();

            public Rules(Store store)
            {
                var plain = FirestoreRoutes.FieldsToPlain(store.GetDocument("config/focus_rules"));
                foreach (var (field, impact) in new[] { ("ignore", null), ("focus_negative", "negative"), ("focus_positive", "positive"), ("focus_neutral", "neutral") })
                {
                    foreach (var pair in (plain[field] as JArray ?? new JArray()).OfType<JArray>().Where(p => p.Count >= 2))
                    {
                        _rules.Add((impact, new Regex((string)pair[0], RegexOptions.IgnoreCase), new Regex((string)pair[1], RegexOptions.IgnoreCase)));
                    }
                }
            }

            /// <summary>"positive", "negative" or "neutral"; null for an ignored app.</summary>
            public string Classify(string source, string subtype)
            {
                // As the app does: the subtype also without its last " - ..." segment (a browser's own name).
                var title = subtype ?? "";
                var cut = title.LastIndexOf(" - ", StringComparison.Ordinal);
                var rule = _rules.FirstOrDefault(r => r.Source.IsMatch(source ?? "")
                    && (r.Subtype.IsMatch(title) || (cut > 0 && r.Subtype.IsMatch(title.Substring(0, cut)))));
                return rule.Source == null ? "neutral" : rule.Impact;
            }
        }
    }
}
