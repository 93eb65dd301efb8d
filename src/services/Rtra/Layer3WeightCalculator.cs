using System;
using lannotix.client.windows.Models.Rtra;

namespace lannotix.client.windows.Services.Rtra;

/// <summary>
/// L3 data richness scoring
/// Computes how much reliable behavioral data Layer 3 has available
/// </summary>
public static class Layer3WeightCalculator
{
    /// <summary>
    /// The weights 0.3, 0.2, 0.35 and 0.15 sum to 1.0, and each factor is capped at 1.0. For
    /// example, 25 records, 10 apps, 0.5 coverage and 1 event per minute give 0.15 + 0.2 + 0.175 +
    /// 0.075 = 0.6.
    /// </summary>
    public static double ComputeRichnessScore(L3DataMetrics metrics)
    {
        // 1. Sample volume (0.3 weight)
        double recordScore = Math.Min(1.0, metrics.RecordCount / 50.0) * 0.3;

        // 2. App diversity (0.2 weight)
        double appScore = Math.Min(1.0, metrics.UniqueApps / 10.0) * 0.2;

        // 3. Time coverage (0.35 weight)
        double coverageScore = Math.Min(1.0, metrics.TimeCoverage) * 0.35;

        // 4. Activity density (0.15 weight)
        double densityScore = Math.Min(1.0, metrics.EventsPerMinute / 2.0) * 0.15;

        double richnessScore = recordScore + appScore + coverageScore + densityScore;

        // Clamp to [0, 1]
        return Math.Clamp(richnessScore, 0.0, 1.0);
    }

    /// <summary>
    /// Computes L2 weight based on L3 data richness and L2 freshness
    /// </summary>
    public static double ComputeL2Weight(double richnessScore, L2Freshness freshness)
    {
        // Base weight from richness (inverse relationship)
        double baseWeight = 0.9 - (richnessScore * 0.6);

        // Freshness multiplier
        double freshnessMult = freshness switch
        {
            L2Freshness.FRESH => 1.0,    // Full weight if L2 is recent
            L2Freshness.RECENT => 0.9,   // Slight reduction
            L2Freshness.STALE => 0.5,    // Half weight if L2 is old
            L2Freshness.EXPIRED => 0.2,  // Minimal weight if L2 is very old
            _ => 0.2
        };

        // Final L2 weight (bounded [0.3, 0.9])
        double l2Weight = baseWeight * freshnessMult;
        // The clamp raises the minimum to 0.3. For example, richness 0.5 with STALE gives 0.6 ×
        // 0.5 = 0.3, and with EXPIRED gives 0.12, which is raised to 0.3.
        return Math.Clamp(l2Weight, 0.3, 0.9);
    }

    /// <summary>
    /// The L2 and L3 weights always sum to 1.0. Since the L2 weight stays in [0.3, 0.9], the L3
    /// weight stays in [0.1, 0.7].
    /// </summary>
    public static double ComputeL3Weight(double l2Weight)
    {
        return 1.0 - l2Weight;
    }
}
