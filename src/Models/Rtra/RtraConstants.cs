using lannotix.client.windows.Services.Rtra;

namespace lannotix.client.windows.Models.Rtra;

/// <summary>Colours (hex) of the session types and risk levels, and the risk level of a 0-100 probability.</summary>
public static class RtraConstants
{
    /// <summary>
    /// ScreenFree, and any type not listed, takes grey.
    /// </summary>
    public static string GetSessionTypeColor(SessionType sessionType) => sessionType switch
    {
        SessionType.DeepWork => "#4CAF50",
        SessionType.ShallowWork => "#2196F3",
        SessionType.DispersedMode => "#FFC107",
        SessionType.ScreenSink => "#F44336",
        _ => "#9E9E9E"
    };

    /// <summary>Levels from the configured ProbabilityThresholds (defaults 40/70/85).</summary>
    public static ProbabilityLevel GetProbabilityLevel(int probability)
    {
        // The config is read on every call, so threshold changes apply at once. Checks run from
        // the highest level down. With the defaults, 85 gives CRITICAL, 84 HIGH and 39 LOW.
        var thresholds = ScreenSinkRiskConfigService.GetConfig().ProbabilityThresholds;
        if (probability >= thresholds.CriticalThreshold) return ProbabilityLevel.CRITICAL;
        if (probability >= thresholds.HighThreshold) return ProbabilityLevel.HIGH;
        if (probability >= thresholds.MediumThreshold) return ProbabilityLevel.MEDIUM;
        return ProbabilityLevel.LOW;
    }

    /// <summary>
    /// CRITICAL, and any other level, takes red.
    /// </summary>
    public static string GetRiskColor(ProbabilityLevel level) => level switch
    {
        ProbabilityLevel.LOW => "#4CAF50",
        ProbabilityLevel.MEDIUM => "#FFC107",
        ProbabilityLevel.HIGH => "#FF9800",
        _ => "#F44336"
    };
}
