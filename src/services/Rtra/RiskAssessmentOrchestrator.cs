/*
 * Combines a locally computed Layer 3 assessment with server-supplied Layer 1 state and Layer 2
 * estimation into one UnifiedAssessment per call. ComputeUnifiedAssessmentAsync reads the shared
 * risk config once, computes L3 and fetches L2, tolerating a failed fetch. It then passes the
 * pieces through the private merge helpers. Focus level comes from a trust-weighted average. Risk
 * goes through layer merging, exponential growth, a floor, a passive-use boost and temporal
 * smoothing. Session type comes from a priority chain with later overrides. The instance keeps the
 * last smoothed risk and probabilities between calls, so each result depends on the calls before
 * it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using lannotix.client.windows.Models;
using lannotix.client.windows.Models.Rtra;
using Serilog;

namespace lannotix.client.windows.Services.Rtra
{
    /// <summary>
    /// Orchestrates the unified risk assessment.
    /// Produces the merged result plus per-layer breakdowns for the UI.
    /// </summary>
    public class RiskAssessmentOrchestrator
    {
        private readonly Layer3LocalEngine _l3Engine;
        private readonly Layer2ApiService _l2Service;
        private readonly FocusRulesRepository? _rulesRepo;
        /// <summary>
        /// Previous smoothed probabilities; null until the first call, which seeds it.
        /// </summary>
        private SessionTypeProbabilities? _lastSmoothedProbabilities;
        /// <summary>
        /// -1 marks that no score has been returned yet, and ApplyTemporalSmoothing seeds on seeing
        /// it. This holds the clamped, rounded value returned to callers.
        /// </summary>
        private int _lastSmoothedRiskScore = -1;
        /// <summary>
        /// Unrounded running value the smoothing accumulates into, so small steps are not lost to
        /// rounding on each call.
        /// </summary>
        private double _lastSmoothedRiskScoreFloat = -1;

        public RiskAssessmentOrchestrator(Layer3LocalEngine l3Engine, Layer2ApiService l2Service,
            FocusRulesRepository? rulesRepo = null)
        {
            _l3Engine = l3Engine;
            _l2Service = l2Service;
            _rulesRepo = rulesRepo;
        }

        /// <summary>
        /// Run the unified assessment pipeline.
        /// Layer 3 runs locally; Layer 1 and Layer 2 come from the server.
        /// Results are merged with staleness-aware weighting.
        /// </summary>
        public async Task<(UnifiedAssessment Unified, Layer3Assessment RawL3, L3DataMetrics Metrics)> ComputeUnifiedAssessmentAsync(
            List<ActivityRecord> records,
            string userId,
            bool forceL2Refresh,
            string? currentAppSource = null,
            string? currentAppSubtype = null,
            long currentAppStartMs = 0)
        {
            // Read once, so every step in this call uses the same config object even if
            // UpdateFromFirestore swaps the shared one meanwhile.
            var config = ScreenSinkRiskConfigService.GetConfig();
            // Layer 1 uses server-provided state. Layer 2 computation is server-side only.
            var l3Assessment = _l3Engine.ComputeAssessment(records);
            // Metrics over the configured window (7 minutes by default) feed the richness score
            // that weights L2 against L3 in MergeRawRiskScores.
            var l3Metrics = _l3Engine.ComputeDataMetrics(records, config.FocusEngine.WindowMinutes);

            // Fetch L2 (with cache + rate limiting)
            Layer2Assessment? l2Result = null;
            // Any L2 exception is logged and swallowed; l2Result stays null, so estimation and L1
            // are null and every merge falls back to L3.
            try
            {
                l2Result = await _l2Service.FetchAssessmentAsync(userId, forceL2Refresh);
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "RiskAssessmentOrchestrator: L2 fetch failed, proceeding with L3 only");
            }

            // Merge
            var l1 = l2Result?.Layer1State;
            var estimation = l2Result?.Estimation;
            // Queried whether or not the fetch above succeeded.
            var l2Freshness = _l2Service.GetL2Freshness();
            var nowMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Thresholds are 15 and 30 minutes in ms: 600 s of staleness is 600000 ms, which is
            // fresh; 1200 s is neither fresh nor expired; 2000 s is expired. A null L1 is neither
            // fresh nor expired.
            var l1Fresh = l1 != null && l1.StalenessSeconds * 1000 < 900000;
            var l1Expired = l1 != null && l1.StalenessSeconds * 1000 > 1800000;
            var l2Fresh = l2Freshness == L2Freshness.FRESH;
            var l2Expired = l2Freshness == L2Freshness.EXPIRED;

            // Focus Level: weighted average
            var mergedFocusLevel = MergeFocusLevels(l1, estimation, l3Assessment, l1Expired, l2Expired);

            // ScreensinkRisk: L3 intra-session breakdown + L2 inter-session (when phase-specific data available)
            var mergedRiskScore = MergeRawRiskScores(estimation, l3Assessment, config, l3Metrics, l2Freshness);

            // ExponentialGrowth: when session is long and negative
            var negativeMinutes = l3Assessment.NegativeTimeMs / 60000.0;
            // Growth is added for negative time regardless of tendency; the floor below can only
            // raise the result.
            var baseRisk = ApplyExponentialGrowth(mergedRiskScore, negativeMinutes, config);

            // RiskFloor: prevent risk score from dropping too low in negative sessions
            var floorRisk = CalculateRiskFloor(l3Assessment.FocusTendency, negativeMinutes, config);
            // Keeps whichever is higher, e.g. base 30 and floor 45 give 45.
            var floorAppliedRisk = System.Math.Max(baseRisk, floorRisk);

            // Passive consumption check (based on how long the current app has had focus)
            var passiveBoost = CalculatePassiveConsumptionBoost(currentAppSource, currentAppSubtype, currentAppStartMs, nowMs, config);
            if (passiveBoost > 0)
            {
                floorAppliedRisk = System.Math.Max(floorAppliedRisk, passiveBoost);
                Log.Debug("RiskAssessmentOrchestrator: Passive boost applied: {Boost}% (app={App})", passiveBoost, currentAppSource);
            }

            // A passive boost counts as negative, so the slower decrease rate applies while the
            // user stays on such an app.
            var isNegativeSession = l3Assessment.FocusTendency == FocusImpact.FocusNegative || passiveBoost > 0;
            // Smoothing runs after the floor and boost, so they are smoothed too: a boost of 41
            // after a previous 20 gives 20 + 21 × 0.9 ≈ 39 with defaults, not 41.
            var mergedRisk = ApplyTemporalSmoothing(floorAppliedRisk, isNegativeSession, config);

            // SessionType: priority order
            var mergedSession = SelectSessionType(l1, estimation, l3Assessment, l2Fresh, l1Fresh);
            Log.Debug("RTRA: SelectSessionType={Session} l3={L3Session} l3ms={L3ms} est={Est} l2Fresh={L2F} app={App}",
                mergedSession, l3Assessment.SessionType, l3Assessment.TotalDurationMs,
                estimation?.MostProbableSessionType.ToString() ?? "(null)", l2Fresh, currentAppSource ?? "(null)");

            // ScreenFree suppression while the user is active:
            // if the user is actively using an app, use the best non-ScreenFree session type instead.
            if (mergedSession == SessionType.ScreenFree && !string.IsNullOrEmpty(currentAppSource) && currentAppSource != ActivityTracker.IdleSource)
            {
                // Runs after SelectSessionType, so it can replace a ScreenFree chosen by any
                // layer; fallback order is estimation, then L1, then ShallowWork.
                var estSession = estimation?.MostProbableSessionType;
                var l1Session = l1?.SessionType;
                if (estSession.HasValue && estSession != SessionType.ScreenFree)
                    mergedSession = estSession.Value;
                else if (l1Session.HasValue && l1Session != SessionType.ScreenFree)
                    mergedSession = l1Session.Value;
                else
                    mergedSession = SessionType.ShallowWork;
                Log.Information("RTRA: ScreenFree suppressed — user active on {App}, using {Session}", currentAppSource, mergedSession);
            }

            // Layer 3 overrides: passive consumer app + long session
            if (passiveBoost > 0)
            {
                // With the default base of 25 plus 8 per minute, 40 is reached after 1.875 minutes
                // on a focus-negative app. Shorter use yields DispersedMode unless the session is
                // already ScreenSink. These overrides run after ScreenFree suppression and so win
                // over it.
                if (passiveBoost >= 40)
                {
                    mergedSession = SessionType.ScreenSink;
                    Log.Debug("RTRA: Session→ScreenSink (passiveBoost={Boost}%, app={App})", passiveBoost, currentAppSource);
                }
                else if (mergedSession != SessionType.ScreenSink)
                {
                    mergedSession = SessionType.DispersedMode;
                    Log.Debug("RTRA: Session→DispersedMode (passiveBoost={Boost}%, app={App})", passiveBoost, currentAppSource);
                }
            }

            // SessionTypeProbabilities: smooth transitions
            var mergedProbs = SmoothProbabilities(l3Assessment.SessionTypeProbabilities, config);

            // Alerts: union merge (deduplicated)
            var mergedAlerts = MergeAlerts(l1, estimation, l3Assessment, mergedFocusLevel);

            // FocusTendency: prefer server estimation when fresh
            var mergedTendency = l2Result != null && l2Fresh
                ? estimation?.FocusTendency ?? l3Assessment.FocusTendency
                : l3Assessment.FocusTendency;

            // DominantApps: from L2 data when available, else from L3
            var mergedApps = l2Result?.Layer2Data?.DominantApps is { Count: > 0 }
                ? l2Result.Layer2Data.DominantApps
                : l3Assessment.DominantApps;

            // ScreenSinkProbability is the smoothed risk, while the per-layer fields keep the raw
            // inputs; Layer3Available is always true because L3 is computed locally.
            var unified = new UnifiedAssessment
            {
                Timestamp = nowMs,

                // Merged values
                FocusLevel = mergedFocusLevel,
                FocusTendency = mergedTendency,
                SessionType = mergedSession,
                ScreenSinkProbability = mergedRisk,
                DominantApps = mergedApps,
                Alerts = mergedAlerts,
                SessionTypeProbabilities = mergedProbs,

                // Source availability
                Layer1Available = l1 != null,
                Layer2Available = l2Result != null,
                Layer3Available = true,

                // Freshness
                Layer1Fresh = l1Fresh,
                Layer2Fresh = l2Fresh,

                // Per-layer breakdowns (for UI expandable section)
                ServerEstimation = estimation,
                Layer1State = l1,
                Layer2Assessment = l2Result,
                Layer3Assessment = l3Assessment,
            };

            Log.Information("RiskAssessmentOrchestrator: Unified - Session={Session}, Risk={Risk}%, Focus={Focus:F2}, L1={L1}, L2={L2}",
                mergedSession, mergedRisk, mergedFocusLevel,
                l1 != null ? "available" : "n/a", l2Result != null ? "available" : "n/a");

            // RawL3 is the same object referenced by unified.Layer3Assessment.
            return (unified, l3Assessment, l3Metrics);
        }

        #region Merge Logic

        /// <summary>
        /// Each available source adds value × weight to the sum. Example: L1 at 0.8 and fresh
        /// (weight 1.0), no estimation, L3 at 0.5 (weight 0.7) gives (0.8 + 0.35) / 1.7 ≈ 0.68. L1
        /// never drops below half weight however stale it is.
        /// </summary>
        private double MergeFocusLevels(Layer1State? l1, EstimationData? estimation, Layer3Assessment l3, bool l1Expired, bool l2Expired)
        {
            var weightedSum = 0.0;
            var totalWeight = 0.0;

            if (l1 != null)
            {
                // L1 trust: within 15min → 1.0, 15-30min → 0.6, beyond 30min → 0.5
                var l1StalenessMs = l1.StalenessSeconds * 1000;
                var l1TrustMultiplier = l1StalenessMs < 900000 ? 1.0 : l1StalenessMs < 1800000 ? 0.6 : 0.5;
                var l1Weight = 1.0 * l1TrustMultiplier;
                weightedSum += l1.FocusLevel * l1Weight;
                totalWeight += l1Weight;
            }

            if (estimation != null)
            {
                // An expired L2 halves its 0.85 base weight to 0.425; stale but not expired keeps
                // the full weight.
                var l2Weight = 0.85 * (l2Expired ? 0.5 : 1.0);
                weightedSum += estimation.FocusLevel * l2Weight;
                totalWeight += l2Weight;
            }

            // With both L1 and L2 fresh: total = 2.55 → L3=27%, L1=39%, L2=33%
            var l3Weight = 0.7;
            weightedSum += l3.FocusLevel * l3Weight;
            totalWeight += l3Weight;

            return totalWeight > 0 ? weightedSum / totalWeight : l3.FocusLevel;
        }

        /// <summary>
        /// Returns a percent score. Without an estimation the L3 score passes through unchanged.
        /// </summary>
        private int MergeRawRiskScores(EstimationData? estimation, Layer3Assessment l3, ScreenSinkRiskConfig config, L3DataMetrics metrics, L2Freshness l2Freshness)
        {
            var l3Score = l3.ScreenSinkProbability;

            if (estimation == null)
                return l3Score;

            // The estimation risk is treated as a fraction and scaled to percent, e.g. 0.42
            // becomes 42.
            var l2Score = (int)System.Math.Round(estimation.ScreensinkRisk * 100);

            // Layer Merging: high probability override
            var threshold = config.LayerMerging.HighProbabilityThreshold;
            // Either layer strictly above the threshold (50 by default) wins outright: L2 at 62
            // and L3 at 30 give 62, so one high layer is not diluted by averaging.
            if (l2Score > threshold || l3Score > threshold)
            {
                return System.Math.Max(l2Score, l3Score);
            }

            // Below the threshold, the blend weights depend on how rich the local data is and how
            // fresh L2 is; the L3 weight is derived from the L2 weight.
            var richnessScore = Layer3WeightCalculator.ComputeRichnessScore(metrics);
            var l2Weight = Layer3WeightCalculator.ComputeL2Weight(richnessScore, l2Freshness);
            var l3Weight = Layer3WeightCalculator.ComputeL3Weight(l2Weight);
            return (int)System.Math.Round(l2Score * l2Weight + l3Score * l3Weight);
        }

        /// <summary>
        /// Returns at the first rule that applies, so order decides precedence: a fresh estimation
        /// beats fresh L1, which beats L3.
        /// </summary>
        private SessionType SelectSessionType(Layer1State? l1, EstimationData? estimation,
            Layer3Assessment l3, bool l2Fresh, bool l1Fresh)
        {
            // Priority 1: server estimation when L2 is fresh.
            // If L3 has sustained state that disagrees with the estimation,
            // prefer L3 unless the server blending leans on Layer 1.
            if (estimation != null && l2Fresh)
            {
                // L3 needs 30000 ms (30 s) of data before it may contradict a fresh estimation.
                if (l3.TotalDurationMs > 30000 && l3.SessionType != estimation.MostProbableSessionType)
                {
                    if (estimation.Blending.Layer1Weight > 0.5)
                        return estimation.MostProbableSessionType;
                    return l3.SessionType;
                }
                return estimation.MostProbableSessionType;
            }

            // Priority 2: Layer1 when fresh and not from this client
            if (l1 != null && l1Fresh && l1.LastClient != "lannotix.client.windows")
                return l1.SessionType;

            // Priority 3: Local L3 (immediate response to current behavior)
            // If L3 says ScreenFree but server data indicates activity, prefer server data
            if (l3.SessionType == SessionType.ScreenFree)
            {
                // Here the estimation may be stale, and the L1 below may be stale too; either
                // still beats an L3 ScreenFree.
                if (estimation != null && estimation.MostProbableSessionType != SessionType.ScreenFree)
                {
                    Log.Debug("RiskAssessmentOrchestrator: L3=ScreenFree overridden by estimation={Session} (l2Fresh={Fresh})",
                        estimation.MostProbableSessionType, l2Fresh);
                    return estimation.MostProbableSessionType;
                }
                if (l1 != null && l1.SessionType != SessionType.ScreenFree)
                {
                    Log.Debug("RiskAssessmentOrchestrator: L3=ScreenFree overridden by L1={Session} (l1Fresh={Fresh})",
                        l1.SessionType, l1Fresh);
                    return l1.SessionType;
                }
            }

            return l3.SessionType;
        }

        /// <summary>
        /// Defaults are MinMinutes 0.7, Power 1.5 and Multiplier 3. Four negative minutes give
        /// 4^1.5 = 8, times 3 = 24 added, so a base of 30 becomes 54. The result is capped at 100,
        /// and below 0.7 minutes the base is returned untouched.
        /// </summary>
        private int ApplyExponentialGrowth(int baseRisk, double negativeMinutes, ScreenSinkRiskConfig config)
        {
            if (negativeMinutes >= config.ExponentialGrowth.MinMinutes)
            {
                var growth = (int)System.Math.Floor(
                    System.Math.Pow(negativeMinutes, config.ExponentialGrowth.Power) * config.ExponentialGrowth.Multiplier);
                return System.Math.Min(100, baseRisk + growth);
            }
            return baseRisk;
        }

        /// <summary>
        /// Minimum risk for a focus-negative session. With defaults, 5 negative minutes give 25 +
        /// 20 = 45, and 20 minutes give 105, clamped to 85. 24 s is under the 30 s minimum and
        /// gives 0.
        /// </summary>
        private int CalculateRiskFloor(FocusImpact tendency, double negativeMinutes, ScreenSinkRiskConfig config)
        {
            if (tendency != FocusImpact.FocusNegative)
                return 0;

            var negativeMs = negativeMinutes * 60000;
            if (negativeMs < config.RiskFloor.MinNegativeMs)
                return 0;

            var floor = config.RiskFloor.Base + (int)(negativeMinutes * config.RiskFloor.PerMinute);
            return System.Math.Clamp(floor, 0, config.RiskFloor.Max);
        }

        /// <summary>
        /// The first call seeds both fields and returns its input. After that the stored value
        /// moves toward the new score by a fraction of the gap: IncreaseRate (0.9) when rising,
        /// DecreaseRate (0.2) when falling, or 0.2 × 0.35 = 0.07 in negative sessions. Example: 60
        /// to 20 in a negative session gives 60 − 40 × 0.07 = 57.2, returned as 57.
        /// </summary>
        private int ApplyTemporalSmoothing(int newScore, bool isNegativeSession, ScreenSinkRiskConfig config)
        {
            if (_lastSmoothedRiskScore < 0)
            {
                _lastSmoothedRiskScore = newScore;
                _lastSmoothedRiskScoreFloat = newScore;
                return newScore;
            }

            var delta = newScore - _lastSmoothedRiskScore;
            var rate = delta > 0
                ? config.Smoothing.IncreaseRate
                : (isNegativeSession
                    ? config.Smoothing.DecreaseRate * config.Smoothing.NegativeSessionMultiplier
                    : config.Smoothing.DecreaseRate);

            // Reseeds from the new score if the float is negative.
            if (_lastSmoothedRiskScoreFloat < 0)
            {
                _lastSmoothedRiskScoreFloat = newScore;
            }
            else
            {
                _lastSmoothedRiskScoreFloat += delta * rate;
            }

            // Clamped to 0–100 and stored, so the next call's delta is measured from the value
            // actually returned.
            _lastSmoothedRiskScore = System.Math.Clamp((int)System.Math.Round(_lastSmoothedRiskScoreFloat), 0, 100);
            return _lastSmoothedRiskScore;
        }

        /// <summary>
        /// Each type moves toward the new value by 0.6 of the gap when rising and 0.25 when
        /// falling: ScreenSink 0.2 to 0.7 gives 0.5, and 0.7 to 0.2 gives 0.575. Normalize is then
        /// applied to the combined set.
        /// </summary>
        private SessionTypeProbabilities SmoothProbabilities(SessionTypeProbabilities newProbs, ScreenSinkRiskConfig config)
        {
            double SmoothValue(double last, double next)
            {
                var delta = next - last;
                var rate = delta > 0 ? 0.6 : 0.25;
                return System.Math.Clamp(last + delta * rate, 0.0, 1.0);
            }

            if (_lastSmoothedProbabilities == null)
            {
                // The first input object itself is stored, not a copy.
                _lastSmoothedProbabilities = newProbs;
                return newProbs;
            }

            var smoothed = new SessionTypeProbabilities
            {
                ScreenFree = SmoothValue(_lastSmoothedProbabilities.ScreenFree, newProbs.ScreenFree),
                ScreenSink = SmoothValue(_lastSmoothedProbabilities.ScreenSink, newProbs.ScreenSink),
                DeepWork = SmoothValue(_lastSmoothedProbabilities.DeepWork, newProbs.DeepWork),
                ShallowWork = SmoothValue(_lastSmoothedProbabilities.ShallowWork, newProbs.ShallowWork),
                DispersedMode = SmoothValue(_lastSmoothedProbabilities.DispersedMode, newProbs.DispersedMode),
            };
            smoothed.Normalize();
            _lastSmoothedProbabilities = smoothed;
            return smoothed;
        }

        /// <summary>
        /// Boost for sustained use of a focus-negative app.
        /// Below 0.25 minutes of focus the boost is 0; above it, the boost scales with focusStart duration.
        ///
        /// Return: boost percentage (0-90), 0 if not applicable.
        /// Used as floor value in ComputeUnifiedAssessmentAsync.
        /// </summary>
        private int CalculatePassiveConsumptionBoost(string? appSource, string? appSubtype, long focusStartMs, long now, ScreenSinkRiskConfig config)
        {
            // A start time of 0, the caller's default, disables the boost; without a rules
            // repository every app counts as neutral and gets no boost.
            if (string.IsNullOrEmpty(appSource) || focusStartMs <= 0) return 0;
            var impact = _rulesRepo?.ClassifyApp(appSource, appSubtype ?? "") ?? FocusImpact.FocusNeutral;
            if (impact != FocusImpact.FocusNegative) return 0;

            // Below 0.25 minutes (15 s) there is no boost. The boost starts from RiskFloor.Base: 3
            // minutes give 25 + 24 = 49, and 9 minutes give 97, clamped to 90.
            var durationMinutes = (now - focusStartMs) / 60000.0;
            if (durationMinutes < 0.25) return 0;

            return System.Math.Clamp(
                (int)(config.RiskFloor.Base + durationMinutes * 8), 0, 90);
        }

        private List<RiskAlert> MergeAlerts(Layer1State? l1, EstimationData? estimation, Layer3Assessment l3, double mergedFocusLevel)
        {
            // The set drops alerts that appear in more than one source or are added again below.
            var merged = new HashSet<RiskAlert>(l3.Alerts);
            if (estimation?.Alerts != null)
                foreach (var a in estimation.Alerts) merged.Add(a);

            // L3分散検知: L1がFocusNeutral（分散・低活動推定）でL3がFocusNegativeの場合、
            // L3のFocusTendencyが集中から負への移行を捉えているためDistractionOnsetを追加
            if (l1 != null && l1.InferredImpact == FocusImpact.FocusNeutral &&
                l3.FocusTendency == FocusImpact.FocusNegative)
            {
                merged.Add(RiskAlert.DISTRACTION_ONSET);
            }

            // 統合集中度がL1より0.1以上低下した場合、集中度の低下を通知する
            if (l1 != null && mergedFocusLevel < l1.FocusLevel - 0.1)
            {
                // Example: with L1 at 0.8, a merged 0.65 is below 0.7, so FOCUS_DECLINING is
                // added.
                merged.Add(RiskAlert.FOCUS_DECLINING);
            }

            return merged.ToList();
        }

        #endregion
    }
}
