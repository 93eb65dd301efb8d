namespace lannotix.client.windows.Models.Rtra;

/// <summary>Layer 1: the server's stored state for the user (from the L2 function's "layer1").</summary>
public class Layer1State
{
    public double FocusLevel { get; set; }
    public FocusImpact InferredImpact { get; set; }
    public SessionType SessionType { get; set; }
    public long ComputedAt { get; set; }
    public int StalenessSeconds { get; set; }
    public string LastClient { get; set; }
    public string LastDevice { get; set; }
    public long? LastUnprocessedEntryAt { get; set; }
}

/// <summary>The L2 function's answer; FetchedAt is Unix ms on the client clock.</summary>
public class Layer2Assessment
{
    public long Timestamp { get; set; }
    public int TimeWindowMinutes { get; set; }
    public long FetchedAt { get; set; }
    public Layer1State Layer1State { get; set; }
    public Layer2Data Layer2Data { get; set; }
    public EstimationData Estimation { get; set; }
}

public class Layer2Data
{
    public int EntryCount { get; set; }
    public int AppCount { get; set; }
    public long TotalDurationMs { get; set; }
    public long AvgDurationPerAppMs { get; set; }
    public long AvgDurationPerEntryMs { get; set; }
    public FocusImpact FocusTendency { get; set; }
    public double RawFocusLevel { get; set; }
    public double NegativeRatio { get; set; }
    public bool HasFocusNegativeApps { get; set; }
    public long LongestNegativeAppMs { get; set; }
    /// <summary>
    /// Collections start empty, so they are never null unless a caller sets them to null.
    /// </summary>
    public List<DominantApp> DominantApps { get; set; } = new();
    public Dictionary<string, long> TimeByClient { get; set; } = new();
    public Dictionary<string, long> TimeByDevice { get; set; } = new();
}

public class DominantApp
{
    public string Source { get; set; }
    public long DurationMs { get; set; }
    public FocusImpact Impact { get; set; }
    public string Client { get; set; }
    public string Device { get; set; }
}

/// <summary>The server's blended estimation; Blending is read unguarded by the orchestrator, so it has a default.</summary>
public class EstimationData
{
    public double FocusLevel { get; set; }
    public FocusImpact FocusTendency { get; set; }
    public double ScreensinkRisk { get; set; }
    public SessionType MostProbableSessionType { get; set; }
    /// <summary>
    /// The probabilities start non-null so they can be read without a null check.
    /// </summary>
    public SessionTypeProbabilities SessionTypeProbabilities { get; set; } = new();
    public List<RiskAlert> Alerts { get; set; } = new();
    public BlendingInfo Blending { get; set; } = new();
}

public class BlendingInfo
{
    public double Layer1Weight { get; set; }
    public double Layer2Weight { get; set; }
    public double MaxAdjustment { get; set; }
    public bool Layer1Available { get; set; }
    public int Layer2EntriesUsed { get; set; }
}

public class SessionTypeProbabilities
{
    /// <summary>The previous type stays unless another one leads it by at least this much.</summary>
    private const double HysteresisMargin = 0.05;

    public double ScreenFree { get; set; }
    public double ScreenSink { get; set; }
    public double DeepWork { get; set; }
    public double ShallowWork { get; set; }
    public double DispersedMode { get; set; }

    /// <summary>Rescales the five values to sum to 1 (all zero stays all zero).</summary>
    public void Normalize()
    {
        var sum = ScreenFree + ScreenSink + DeepWork + ShallowWork + DispersedMode;
        // A zero or negative sum leaves the values unchanged, which avoids dividing by zero.
        // Example: 2, 1, 1, 0, 0 becomes 0.5, 0.25, 0.25, 0, 0.
        if (sum <= 0) return;
        ScreenFree /= sum;
        ScreenSink /= sum;
        DeepWork /= sum;
        ShallowWork /= sum;
        DispersedMode /= sum;
    }

    /// <summary>
    /// The most probable type; a tie goes to the type the focus tendency points at, and the previous
    /// type is kept while the leader is less than HysteresisMargin ahead of it.
    /// </summary>
    public SessionType GetMostProbable(FocusImpact focusTendency, SessionType? previousSessionType)
    {
        var preferred = focusTendency switch
        {
            FocusImpact.FocusNegative => SessionType.ScreenSink,
            FocusImpact.FocusPositive => SessionType.DeepWork,
            _ => SessionType.ShallowWork
        };
        // Highest probability first. On equal values the preferred type wins, and other ties keep
        // enum order because OrderBy is stable. Example: DeepWork and ShallowWork both at 0.4 with
        // FocusPositive gives DeepWork.
        var best = Enum.GetValues<SessionType>().OrderByDescending(Get).ThenBy(t => t == preferred ? 0 : 1).First();
        // Example: with ShallowWork previous at 0.38 and DeepWork leading at 0.42, the gap of 0.04
        // keeps ShallowWork. At 0.44 DeepWork wins. A previous type that is itself the leader has
        // a gap of 0 and is returned.
        if (previousSessionType is SessionType previous && Get(best) - Get(previous) < HysteresisMargin)
            return previous;
        return best;
    }

    /// <summary>
    /// ScreenFree, and any type not listed, reads ScreenFree.
    /// </summary>
    private double Get(SessionType type) => type switch
    {
        SessionType.DeepWork => DeepWork,
        SessionType.ShallowWork => ShallowWork,
        SessionType.DispersedMode => DispersedMode,
        SessionType.ScreenSink => ScreenSink,
        _ => ScreenFree
    };
}

public class L3DataMetrics
{
    public int RecordCount { get; set; }
    public int UniqueApps { get; set; }
    public double TimeCoverage { get; set; }
    public double EventsPerMinute { get; set; }
    public int WindowMinutes { get; set; }
    public long TotalDurationMs { get; set; }
    public long NegativeTimeMs { get; set; }
}

public class Layer3Assessment
{
    public long Timestamp { get; set; }
    public double FocusLevel { get; set; }
    public FocusImpact FocusTendency { get; set; }
    public SessionType SessionType { get; set; }
    /// <summary>
    /// Starts non-null so the probabilities can be read without a null check.
    /// </summary>
    public SessionTypeProbabilities SessionTypeProbabilities { get; set; } = new();
    public int ScreenSinkProbability { get; set; }
    public List<DominantApp> DominantApps { get; set; } = new();
    public List<RiskAlert> Alerts { get; set; } = new();
    public int UniqueAppCount { get; set; }
    public long TotalDurationMs { get; set; }
    public long NegativeTimeMs { get; set; }
    public double NegativeRatio { get; set; }
    public int RecordsAnalyzed { get; set; }
}

/// <summary>Layer 3 merged with the server's layers 1 and 2, plus the per-layer breakdowns.</summary>
public class UnifiedAssessment
{
    public long Timestamp { get; set; }
    public double FocusLevel { get; set; }
    public FocusImpact FocusTendency { get; set; }
    public SessionType SessionType { get; set; }
    public int ScreenSinkProbability { get; set; }
    public List<DominantApp> DominantApps { get; set; } = new();
    public List<RiskAlert> Alerts { get; set; } = new();
    /// <summary>
    /// Starts non-null so the probabilities can be read without a null check.
    /// </summary>
    public SessionTypeProbabilities SessionTypeProbabilities { get; set; } = new();
    public bool Layer1Available { get; set; }
    public bool Layer2Available { get; set; }
    public bool Layer3Available { get; set; }
    /// <summary>
    /// Kept separate from the Available flags, so a layer can be available without being fresh.
    /// </summary>
    public bool Layer1Fresh { get; set; }
    public bool Layer2Fresh { get; set; }
    /// <summary>
    /// The raw server estimation and each layer's input are kept next to the merged values.
    /// </summary>
    public EstimationData ServerEstimation { get; set; }
    public Layer1State Layer1State { get; set; }
    public Layer2Assessment Layer2Assessment { get; set; }
    public Layer3Assessment Layer3Assessment { get; set; }
}
