namespace lannotix.client.windows.Models.Rtra;

/// <summary>What Layer3StateManager holds and hands to the UI: Loading, Ready with the assessment, or Error.</summary>
public class Layer3State
{
    public Layer3StateType Type { get; private init; }
    /// <summary>Unix ms when the state was made.</summary>
    public long ComputedAt { get; private init; }
    public UnifiedAssessment Unified { get; private init; }
    public Layer3Assessment Layer3 { get; private init; }
    public Layer2Assessment Layer2 { get; private init; }
    public L3DataMetrics Metrics { get; private init; }
    public UpdateSource Source { get; private init; }
    public string ErrorMessage { get; private init; }

    public static Layer3State Loading() => new() { Type = Layer3StateType.Loading, ComputedAt = Now() };

    public static Layer3State Ready(UnifiedAssessment unified, Layer3Assessment layer3, Layer2Assessment layer2,
        L3DataMetrics metrics, UpdateSource source) => new()
    {
        Type = Layer3StateType.Ready,
        ComputedAt = Now(),
        Unified = unified,
        Layer3 = layer3,
        Layer2 = layer2,
        Metrics = metrics,
        Source = source
    };

    public static Layer3State Error(string message) => new() { Type = Layer3StateType.Error, ComputedAt = Now(), ErrorMessage = message };

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>The summary Layer3StateManager keeps across restarts (JSON in the registry).</summary>
public class PersistedLayer3State
{
    public string SessionTypeName { get; set; }
    public string SessionTypeColor { get; set; }
    public int RiskScore { get; set; }
    public double FocusLevel { get; set; }
    public long Timestamp { get; set; }
}
