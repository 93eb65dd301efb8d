/*
 * Keeps a classification table built from the Firestore document config/focus_rules. Each change
 * rebuilds a flat list of (impact, pattern) entries in RuleFields order and publishes it with one
 * reference assignment. ClassifyApp and ClassifyAppBySource walk that list without a lock, and a
 * first match decides. The focus_negative pairs also go to FocusNegativeService before
 * RulesRefreshed fires. Until the first document arrives the list is empty, so every app is
 * neutral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using lannotix.client.windows.Models.Rtra;
using Newtonsoft.Json.Linq;
using Serilog;
using Pattern = lannotix.client.windows.Services.FocusNegativeService.FocusNegativePattern;

namespace lannotix.client.windows.Services.Rtra
{
    /// <summary>
    /// Focus rules from config/focus_rules: each field is an array of [source regex, subtype regex] pairs.
    /// Rules are checked in the order ignore, negative, positive, neutral; an app no rule names is neutral.
    /// </summary>
    public class FocusRulesRepository
    {
        /// <summary>
        /// Order decides priority, because Classify returns the first match. An app matching both
        /// an ignore pair and a focus_positive pair is Ignore.
        /// </summary>
        private static readonly (string Field, FocusImpact Impact)[] RuleFields =
        {
            ("ignore", FocusImpact.Ignore),
            ("focus_negative", FocusImpact.FocusNegative),
            ("focus_positive", FocusImpact.FocusPositive),
            ("focus_neutral", FocusImpact.FocusNeutral)
        };

        private readonly FocusNegativeService _focusNegativeService;
        private FirestoreListenerV2 _listener;
        /// <summary>
        /// volatile so classifier threads see a newly assigned list. A list is never changed after
        /// it is published.
        /// </summary>
        private volatile List<(FocusImpact Impact, Pattern Pattern)> _rules = new();

        public event Action RulesRefreshed;

        public FocusRulesRepository(FocusNegativeService focusNegativeService)
        {
            _focusNegativeService = focusNegativeService;
        }

        public async Task StartAsync()
        {
            Stop();
            _listener = new FirestoreListenerV2("config/focus_rules", "FocusRules");
            _listener.DocumentChanged += OnRulesDocumentChanged;
            await _listener.StartAsync();
        }

        public void Stop()
        {
            if (_listener == null) return;
            // Detaching before Dispose keeps a late event from rebuilding rules on a stopped
            // repository.
            _listener.DocumentChanged -= OnRulesDocumentChanged;
            _listener.Dispose();
            _listener = null;
        }

        public FocusImpact ClassifyApp(string source, string subtype)
        {
            return Classify(p => p.Matches(source, subtype));
        }

        /// <summary>Source-only match (app-stats rows have no subtype): a pair applies when its source regex matches.</summary>
        public FocusImpact ClassifyAppBySource(string source)
        {
            return Classify(p =>
            {
                // IsValid is checked before SourceRegex is used. A null or empty source never
                // matches, and a regex timeout counts as no match.
                try { return p.IsValid && !string.IsNullOrEmpty(source) && p.SourceRegex!.IsMatch(source); }
                catch (RegexMatchTimeoutException) { return false; }
            });
        }

        private FocusImpact Classify(Func<Pattern, bool> matches)
        {
            foreach (var rule in _rules)
            {
                if (matches(rule.Pattern)) return rule.Impact;
            }
            return FocusImpact.FocusNeutral;
        }

        private void OnRulesDocumentChanged(JObject fields)
        {
            var rules = new List<(FocusImpact, Pattern)>();
            // RuleFields always includes focus_negative, so this is set on every pass, to an empty
            // list if the field is missing. FocusNegativeService gets every entry, including the
            // ones of the wrong length that are skipped below.
            List<string[]> negative = null;
            foreach (var (field, impact) in RuleFields)
            {
                var pairs = ReadPairs(fields, field);
                if (impact == FocusImpact.FocusNegative) negative = pairs;
                // Only entries with exactly two strings become rules. For example, a one-element
                // entry is dropped.
                rules.AddRange(pairs.Where(p => p.Length == 2).Select(p => (impact, new Pattern(p[0], p[1]))));
            }
            // Published only once complete, so readers never see a partly built list.
            _rules = rules;
            _focusNegativeService.UpdatePatterns(negative);
            Log.Information("FocusRules: {Count} rules loaded", rules.Count);
            RulesRefreshed?.Invoke();
        }

        private static List<string[]> ReadPairs(JObject fields, string name)
        {
            // A missing field, or null fields for a deleted document, yields no pairs. A deleted
            // document therefore clears all rules.
            var values = fields?[name]?["arrayValue"]?["values"] as JArray ?? new JArray();
            return values
                .Select(v => (v["arrayValue"]?["values"] as JArray ?? new JArray())
                    .Select(s => s["stringValue"]?.ToString() ?? "").ToArray())
                .ToList();
        }
    }
}
