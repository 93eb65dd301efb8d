/*
 * Turns timed activity records into a focus and screen-sink assessment for a recent time window.
 * ComputeAssessment keeps the records that overlap the window and runs them in start order through
 * ComputeFocusLevel, which returns a 0–1 focus level and time totals per impact. Ratios of those
 * totals then feed the tendency rule, the session-type scores, the 0–100 screen-sink score and the
 * alert rules. Thresholds come from ScreenSinkRiskConfigService, and app impacts come from the
 * injected rules repository. The session type chosen on one call is passed into the next, so
 * results depend on the order of calls on an instance.
 */
using lannotix.client.windows.Models;
using lannotix.client.windows.Models.Rtra;

namespace lannotix.client.windows.Services.Rtra;

public class Layer3LocalEngine
{
    /// <summary>
    /// Maps a record's Source and Subtype to a FocusImpact; both entry points use it.
    /// </summary>
    private readonly FocusRulesRepository _rulesRepo;
    /// <summary>
    /// Null until the first ComputeAssessment call, then holds the last chosen session type so
    /// GetMostProbable can weigh it on the next call.
    /// </summary>
    private SessionType? _previousSessionType = null;

    public Layer3LocalEngine(FocusRulesRepository rulesRepo)
    {
        _rulesRepo = rulesRepo;
    }

    public Layer3Assessment ComputeAssessment(List<ActivityRecord> allRecords, int windowMinutes = 0)
    {
        var config = ScreenSinkRiskConfigService.GetConfig();
        // Zero or a negative value means "use the configured window", so callers can pass nothing.
        if (windowMinutes <= 0) { windowMinutes = config.FocusEngine.WindowMinutes; }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var windowStart = now - (windowMinutes * 60L * 1000L);
        // A record is kept if any part of it overlaps [windowStart, now]. The start-order sort
        // matters because ComputeFocusLevel measures gaps between consecutive records.
        var records = allRecords
            .Where(r => r.End >= windowStart && r.Begin <= now)
            .OrderBy(r => r.Begin)
            .ToList();

        var (focusLevel, positiveTimeMs, negativeTimeMs, neutralTimeMs, idleTimeMs, classifiedRecords) = ComputeFocusLevel(records, config.FocusEngine, windowStart, now);

        // Idle records are classified as neutral, so idle time is already inside neutralTimeMs and
        // must not be added again. The ratios are all zero when nothing was counted.
        var totalTime = positiveTimeMs + negativeTimeMs + neutralTimeMs;
        var positiveRatio = totalTime > 0 ? (double)positiveTimeMs / totalTime : 0;
        var negativeRatio = totalTime > 0 ? (double)negativeTimeMs / totalTime : 0;
        var neutralRatio = totalTime > 0 ? (double)neutralTimeMs / totalTime : 0;

        // Idle records count here as one source, since they are neutral rather than ignored.
        var uniqueApps = classifiedRecords.Where(cr => cr.Impact != FocusImpact.Ignore).Select(cr => cr.Record.Source).Distinct().Count();
        var negativeMinutes = negativeTimeMs / 60000.0;

        var focusTendency = ClassifyFocusTendency(positiveRatio, negativeRatio, neutralRatio, positiveTimeMs, negativeTimeMs, neutralTimeMs, classifiedRecords, NormalizationSensitivity.MEDIUM);
        var (probs, rawScreenSinkScore, rawDispersedScore) = ComputeSessionProbabilities(focusLevel, positiveRatio, negativeRatio, neutralRatio, negativeMinutes, uniqueApps, records.Count, totalTime, idleTimeMs);

        // The result is stored right away, so a second call on the same data can still differ from
        // the first.
        var sessionType = probs.GetMostProbable(focusTendency, _previousSessionType);
        _previousSessionType = sessionType;

        var trajectoryScore = ComputeScreenSinkProbability(rawScreenSinkScore, rawDispersedScore, sessionType, negativeRatio, negativeMinutes, config);
        var alerts = GenerateAlerts(focusLevel, trajectoryScore, negativeRatio, negativeTimeMs, uniqueApps, records.Count, sessionType, config);
        var dominantApps = GetDominantApps(classifiedRecords);

        return new Layer3Assessment
        {
            Timestamp = now,
            FocusLevel = focusLevel,
            FocusTendency = focusTendency,
            SessionType = sessionType,
            SessionTypeProbabilities = probs,
            ScreenSinkProbability = trajectoryScore,
            DominantApps = dominantApps,
            Alerts = alerts,
            UniqueAppCount = uniqueApps,
            TotalDurationMs = totalTime,
            NegativeTimeMs = negativeTimeMs,
            NegativeRatio = negativeRatio,
            RecordsAnalyzed = records.Count,
        };
    }

    /// <summary>
    /// Unlike ComputeAssessment, this does not read or change the stored session type and does not
    /// skip ignored apps. With windowMinutes of zero, coverage and events per minute come out as 0.
    /// </summary>
    public L3DataMetrics ComputeDataMetrics(List<ActivityRecord> records, int windowMinutes)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var windowStart = now - (windowMinutes * 60L * 1000L);
        var filtered = records.Where(r => r.End >= windowStart).ToList();

        // Durations are trimmed to the window here, as in ComputeAssessment. Records starting
        // after now are not excluded, so a clipped length can be negative.
        var totalDuration = filtered.Sum(r => Math.Min(r.End, now) - Math.Max(r.Begin, windowStart));

        // Time coverage: how much of the window has records
        var windowMs = windowMinutes * 60000L;
        // Counts every source in range, including ignored and idle ones, so it can exceed the
        // UniqueAppCount in an assessment.
        var uniqueApps = filtered.Select(r => r.Source).Distinct().Count();

        // Count negative time
        long negativeTime = 0;
        foreach (var r in filtered)
        {
            // Idle records get no special case here and are classified by the repository like any
            // other source.
            var impact = _rulesRepo.ClassifyApp(r.Source, r.Subtype);
            if (impact == FocusImpact.FocusNegative)
            {
                negativeTime += Math.Min(r.End, now) - Math.Max(r.Begin, windowStart);
            }
        }

        return new L3DataMetrics
        {
            RecordCount = filtered.Count,
            UniqueApps = uniqueApps,
            TimeCoverage = windowMs > 0 ? Math.Min(1.0, (double)totalDuration / windowMs) : 0,
            EventsPerMinute = windowMinutes > 0 ? (double)filtered.Count / windowMinutes : 0,
            WindowMinutes = windowMinutes,
            TotalDurationMs = totalDuration,
            NegativeTimeMs = negativeTime,
        };
    }

    // ─── Focus Level (0-1 scale) ────────────────────────────────────────────

    private (double FocusLevel, long PositiveTimeMs, long NegativeTimeMs, long NeutralTimeMs, long IdleTimeMs, List<ClassifiedRecord> ClassifiedRecords) ComputeFocusLevel(
        List<ActivityRecord> records, FocusEngineConfig engine, long windowStart, long now)
    {
        // The level drifts from 0.5 as records are replayed in order, so the same durations in a
        // different order can end at a different level.
        var level = 0.5; // Start neutral
        long posTime = 0, negTime = 0, neutralTime = 0, idleTime = 0;
        var classified = new List<ClassifiedRecord>();
        long prevEnd = 0;
        // Stored as a double so the duration and gap ratios below use floating division, not
        // integer division.
        var windowMs = (double)(now - windowStart);

        foreach (var r in records)
        {
            bool isIdle = r.Source == ActivityTracker.IdleSource;
            // Idle records bypass the repository and are always treated as neutral.
            var impact = isIdle ? FocusImpact.FocusNeutral : _rulesRepo.ClassifyApp(r.Source, r.Subtype);
            classified.Add(new ClassifiedRecord(r, impact));

            // Ignored records stay in the classified list but change no level or time totals. They
            // also never set prevEnd, so a gap is measured across them.
            if (impact == FocusImpact.Ignore) continue;

            // Decay for gap between sessions
            if (prevEnd > 0)
            {
                var gapMs = r.Begin - prevEnd;
                // Gaps of 30 seconds or less cause no decay. The sign of ImpactIdle times
                // DecayRate sets the direction, and the result is floored at zero.
                if (gapMs > 30000)
                {
                    var decay = engine.ImpactIdle * engine.DecayRate * (gapMs / windowMs);
                    level = Math.Max(0, level + decay);
                }
            }

            // Durations are trimmed to the window, so a record that started before windowStart
            // counts only its part inside it.
            var duration = Math.Min(r.End, now) - Math.Max(r.Begin, windowStart);
            // The clipped duration is zero or negative when a record only touches the window edge.
            if (duration <= 0) continue;

            // Idle time is also added to neutralTime by the switch below, so idleTime is a subset
            // of the neutral total.
            if (isIdle) idleTime += duration;

            var impactVal = impact switch
            {
                FocusImpact.FocusPositive => engine.ImpactPositive,
                FocusImpact.FocusNeutral => engine.ImpactNeutral,
                FocusImpact.FocusNegative => engine.ImpactNegative,
                _ => 0.0
            };

            // For example, in a 60-minute window (3,600,000 ms), a 6-minute positive record with
            // ImpactPositive 1.0 and BuildupRate 2 adds 1.0 × 2 × 0.1 = 0.2, moving 0.5 to 0.7.
            var change = impactVal * engine.BuildupRate * (duration / windowMs);
            level = Math.Clamp(level + change, 0, 1);

            // Accumulate time for probability computation
            switch (impact)
            {
                case FocusImpact.FocusPositive: posTime += duration; break;
                case FocusImpact.FocusNeutral: neutralTime += duration; break;
                case FocusImpact.FocusNegative: negTime += duration; break;
            }

            // The gap measured above runs from the end of one record to the start of the next.
            // Records with zero or negative duration never update prevEnd.
            prevEnd = r.End;
        }

        return (level, posTime, negTime, neutralTime, idleTime, classified);
    }

    // ─── Normalization ──────────────────────────────────────────────────────

    private FocusImpact ClassifyFocusTendency(
        double positiveRatio, double negativeRatio, double neutralRatio,
        long positiveTime, long negativeTime, long neutralTime,
        List<ClassifiedRecord> classifiedRecords,
        NormalizationSensitivity sensitivity)
    {
        // HIGH and MEDIUM check fixed ratio thresholds first, with negative tested before
        // positive. If neither threshold is met, they fall through to the plain time comparison.
        // For example, under MEDIUM, ratios of 0.2 negative and 0.4 positive pass neither
        // threshold.
        switch (sensitivity)
        {
            case NormalizationSensitivity.HIGH:
                if (negativeRatio >= 0.30) return FocusImpact.FocusNegative;
                if (positiveRatio >= 0.40) return FocusImpact.FocusPositive;
                goto default;

            case NormalizationSensitivity.MEDIUM:
                if (negativeRatio >= 0.25) return FocusImpact.FocusNegative;
                if (positiveRatio >= 0.45) return FocusImpact.FocusPositive;
                goto default;

            case NormalizationSensitivity.LOW:
            default:
                // Ties favour positive, then negative. With all three times zero, the result is
                // FocusPositive.
                if (positiveTime >= negativeTime && positiveTime >= neutralTime)
                    return FocusImpact.FocusPositive;
                if (negativeTime >= positiveTime && negativeTime >= neutralTime)
                    return FocusImpact.FocusNegative;
                return FocusImpact.FocusNeutral;
        }
    }

    // ─── Session Type Probabilities ─────────────────────────────────────────

    private (SessionTypeProbabilities Probs, double RawScreenSinkScore, double RawDispersedScore) ComputeSessionProbabilities(
        double focusLevel, double positiveRatio, double negativeRatio, double neutralRatio,
        double negativeMinutes, int uniqueApps, int recordCount, long totalTime, long idleTime)
    {
        var config = ScreenSinkRiskConfigService.GetConfig();

        // ScreenSink score is tier-driven
        var screenSink = config.SessionScoring.DefaultScore;
        // The first tier whose ratio and minutes are both met wins, so the order of the configured
        // tiers decides the score. If no tier matches, DefaultScore stays.
        foreach (var tier in config.SessionScoring.Tiers)
        {
            if (negativeRatio >= tier.NegativeRatio && negativeMinutes >= tier.MinMinutes)
            {
                screenSink = tier.Score;
                break;
            }
        }

        // DeepWork
        double deepWork;
        // The ladders check from the strictest case down, and the first match sets the score.
        if (focusLevel >= 0.7 && positiveRatio >= 0.5) deepWork = 0.9;
        else if (focusLevel >= 0.6 && positiveRatio >= 0.4) deepWork = 0.7;
        else if (focusLevel >= 0.5 && positiveRatio >= 0.3) deepWork = 0.4;
        else if (positiveRatio >= 0.5) deepWork = 0.3;
        else deepWork = 0.1;

        // ShallowWork
        double shallowWork;
        if (focusLevel >= 0.4 && focusLevel <= 0.6 && neutralRatio >= 0.3) shallowWork = 0.7;
        else if (focusLevel >= 0.4 && (neutralRatio + positiveRatio) >= 0.6) shallowWork = 0.6;
        else if (focusLevel >= 0.35) shallowWork = 0.4;
        else shallowWork = 0.2;

        // DispersedMode
        var switchingIntensity = uniqueApps > 0 && recordCount > 0
            ? 1 - (recordCount / (uniqueApps * 5.0))
            : 0;
        // Intensity falls as records per app rise. For example, 4 apps and 6 records give 1 − 6/20
        // = 0.7. With 20 or more records for those 4 apps, it clamps to 0.
        switchingIntensity = Math.Clamp(switchingIntensity, 0, 1);

        double dispersedMode;
        if (focusLevel < 0.35 && uniqueApps >= 5) dispersedMode = 0.8;
        else if (focusLevel < 0.4 && switchingIntensity >= 0.5) dispersedMode = 0.6;
        else if (focusLevel < 0.45) dispersedMode = 0.4;
        else if (uniqueApps >= 8) dispersedMode = 0.3;
        else dispersedMode = 0.15;

        // ScreenFree
        var idleRatio = totalTime > 0 ? (double)idleTime / totalTime : 0;
        double screenFree;
        // idleRatio is at most 1, because idle time is also part of neutral time within totalTime.
        if (idleRatio >= 0.8) screenFree = 0.85;
        else if (idleRatio >= 0.5) screenFree = 0.6;
        else if (idleRatio >= 0.3) screenFree = 0.4;
        else screenFree = 0.0;

        // Capture raw pre-normalization scores for the screen sink probability
        var rawScreenSink = screenSink;
        // Both scores are copied into locals before Normalize, so the screen-sink score below uses
        // the tier and dispersed values as set here.
        var rawDispersed = dispersedMode;

        var probs = new SessionTypeProbabilities
        {
            ScreenSink = screenSink,
            DeepWork = deepWork,
            ShallowWork = shallowWork,
            DispersedMode = dispersedMode,
            ScreenFree = screenFree,
        };
        // The session type is picked from these normalized values, while the 0–100 score uses the
        // raw pair.
        probs.Normalize();

        return (probs, rawScreenSink, rawDispersed);
    }

    private int ComputeScreenSinkProbability(double rawScreenSinkScore, double rawDispersedScore, SessionType sessionType,
        double negativeRatio, double negativeMinutes, ScreenSinkRiskConfig config)
    {
        double trajectoryAdjustment = 0;
        // Only the first matching branch adds its bonus, so an existing ScreenSink session gets
        // AlreadyScreensinkBonus even when a rising rule would also hold.
        if (sessionType == SessionType.ScreenSink)
            trajectoryAdjustment = config.Trajectory.AlreadyScreensinkBonus;
        else if (sessionType == SessionType.DispersedMode && negativeRatio > config.Trajectory.DispersedNegativeRatio)
            trajectoryAdjustment = config.Trajectory.DispersedNegativeBonus;
        else if (negativeMinutes > config.Trajectory.RisingHigh.Minutes && negativeRatio > config.Trajectory.RisingHigh.Ratio)
            trajectoryAdjustment = config.Trajectory.RisingHigh.Bonus;
        else if (negativeMinutes > config.Trajectory.RisingLow.Minutes && negativeRatio > config.Trajectory.RisingLow.Ratio)
            trajectoryAdjustment = config.Trajectory.RisingLow.Bonus;

        // Combined from raw (pre-normalization) sub-scores
        var combined = Math.Min(1.0,
            rawScreenSinkScore + (rawDispersedScore * config.Combination.DispersedModeWeight) + trajectoryAdjustment);

        // For example, with a raw screen-sink score of 0.6, a dispersed score of 0.4, a weight of
        // 0.5 and a bonus of 0.1, the sum is 0.9, which gives 90. The clamp keeps negative sums at
        // 0.
        return Math.Clamp((int)Math.Round(combined * 100), 0, 100);
    }

    // ─── Alerts ─────────────────────────────────────────────────────────────

    private List<RiskAlert> GenerateAlerts(double focusLevel, int screenSinkProbability, double negativeRatio,
        long negativeTimeMs, int uniqueApps, int recordCount, SessionType sessionType,
        ScreenSinkRiskConfig config)
    {
        var alerts = new List<RiskAlert>();

        // HIGH_RISK and NEAR_SCREENSINK are exclusive. The near alert needs a session that is not
        // already ScreenSink and all three thresholds met.
        if (screenSinkProbability > config.Alerts.HighRiskThreshold)
            alerts.Add(RiskAlert.HIGH_RISK);
        else if (sessionType != SessionType.ScreenSink && screenSinkProbability >= config.Alerts.NearScreensink.Probability
            && negativeRatio >= config.Alerts.NearScreensink.NegativeRatio
            && negativeTimeMs >= config.Alerts.NearScreensink.MinNegativeMs)
            alerts.Add(RiskAlert.NEAR_SCREENSINK);

        // Fires for more than five apps averaging under three records each. For example, 6 apps
        // with 17 records fire, but 18 do not.
        if (uniqueApps > 5 && recordCount < uniqueApps * 3)
            alerts.Add(RiskAlert.RAPID_APP_SWITCHING);

        // Only time in negative apps within the window counts, so long sessions in ignored or
        // neutral apps never trigger this.
        if (negativeTimeMs > 300000) // 5 min
            alerts.Add(RiskAlert.EXTENDED_DISTRACTION);

        if (focusLevel < 0.3)
            alerts.Add(RiskAlert.FOCUS_DECLINING);

        return alerts;
    }

    private List<DominantApp> GetDominantApps(List<ClassifiedRecord> classifiedRecords)
    {
        // Durations here use each record's full Begin–End span, not the window-clipped time used
        // elsewhere. Impact is taken from the group's earliest record. Only the five longest
        // sources are returned.
        return classifiedRecords
            .Where(cr => cr.Impact != FocusImpact.Ignore)
            .GroupBy(cr => cr.Record.Source)
            .Select(g => new DominantApp
            {
                Source = g.Key,
                DurationMs = g.Sum(cr => cr.Record.End - cr.Record.Begin),
                Impact = g.First().Impact,
                Client = "lannotix.client.windows",
            })
            .OrderByDescending(a => a.DurationMs)
            .Take(5)
            .ToList();
    }

    /// <summary>
    /// Pairs a record with the impact found for it in ComputeFocusLevel, so later steps reuse that
    /// impact instead of classifying again.
    /// </summary>
    private record ClassifiedRecord(ActivityRecord Record, FocusImpact Impact);
}
