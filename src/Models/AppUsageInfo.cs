using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using lannotix.client.windows.Models.Rtra;

namespace lannotix.client.windows.Models
{
    /// <summary>
    /// Represents app usage information for UI display
    /// </summary>
    public class AppUsageInfo
    {
        /// <summary>
        /// Android package name (e.g., com.whatsapp)
        /// </summary>
        public string PackageName { get; set; } = string.Empty;

        /// <summary>
        /// Display name from icon cache or fallback to package name
        /// </summary>
        public string AppName { get; set; } = string.Empty;

        /// <summary>
        /// App icon
        /// </summary>
        public BitmapImage? IconBitmap { get; set; }

        /// <summary>
        /// Total usage time in milliseconds
        /// </summary>
        public long UsageTimeMs { get; set; }

        /// <summary>
        /// Formatted usage time for display (e.g., "2h 15m", "45m")
        /// </summary>
        public string FormattedUsageTime
        {
            get
            {
                // Integer division truncates toward zero, so 59999 ms gives 0 minutes and 3599999
                // ms gives 59 minutes.
                var minutes = UsageTimeMs / 60000;
                var hours = minutes / 60;
                var remainingMinutes = minutes % 60;

                // Zero parts are dropped, so 7500000 ms gives "2h 5m", 7200000 ms gives "2h" and
                // 2700000 ms gives "45m".
                if (hours > 0 && remainingMinutes > 0)
                    return $"{hours}h {remainingMinutes}m";
                if (hours > 0)
                    return $"{hours}h";
                if (remainingMinutes > 0)
                    return $"{remainingMinutes}m";
                // Reached for anything under one minute, including zero and negative values.
                return "<1m";
            }
        }

        /// <summary>
        /// Current impact type for the selected time range
        /// Positive = Util (verde), Negative = Noise (vermelho), Neutral = Neutro (cinza)
        /// </summary>
        public ImpactType CurrentImpactType { get; set; } = ImpactType.Unknown;

        /// <summary>
        /// Historical impact distribution based on hourly activity
        /// </summary>
        public ImpactDistribution HistoricalDistribution { get; set; } = new ImpactDistribution();
    }

    /// <summary>
    /// Per-hour breakdown of impact values
    /// </summary>
    public class HourlyImpact
    {
        public int Hour { get; set; }
        public double PositiveImpact { get; set; }
        public double NegativeImpact { get; set; }
        public double NeutralImpact { get; set; }
        /// <summary>
        /// Dominant impact for the hour, "no_activity" by default
        /// </summary>
        public string MostImpact { get; set; } = "no_activity";
    }

    /// <summary>
    /// Per-app statistics including hourly data and total Q
    /// </summary>
    public class AppStatItem
    {
        public string Source { get; set; } = "";
        public string Description { get; set; } = "";
        public List<HourlyImpact> HourlyData { get; set; } = new();
        /// <summary>Total interactions Q</summary>
        public long TotalQ { get; set; }
    }

    /// <summary>
    /// Impact distribution (positive, negative, neutral ratios)
    /// </summary>
    public class ImpactDistribution
    {
        public double PositiveRatio { get; set; }  // 0.0 to 1.0
        public double NegativeRatio { get; set; }  // 0.0 to 1.0
        public double NeutralRatio { get; set; }   // 0.0 to 1.0

        /// <summary>
        /// Computes distribution from hourly impact data
        /// Sums all hours and divides each impact by the total
        /// </summary>
        /// <param name="hourlyData">List of HourlyImpact</param>
        /// <returns>Computed ImpactDistribution with ratios summing to 1.0</returns>
        public static ImpactDistribution ComputeFrom(List<HourlyImpact> hourlyData)
        {
            // Empty or null input yields an all-neutral split rather than zeros, so the ratios
            // still sum to 1.0.
            if (hourlyData == null || hourlyData.Count == 0)
                return new ImpactDistribution { PositiveRatio = 0, NegativeRatio = 0, NeutralRatio = 1.0 };

            // Totals over all hours; the division below turns them into ratios, so only their
            // relative size matters.
            var totalPositive = hourlyData.Sum(h => h.PositiveImpact);
            var totalNegative = hourlyData.Sum(h => h.NegativeImpact);
            var totalNeutral = hourlyData.Sum(h => h.NeutralImpact);

            // Example: sums 3, 1 and 0 give total 4, so the ratios are 0.75, 0.25 and 0.
            var total = totalPositive + totalNegative + totalNeutral;
            // Only an exact zero total is caught; if positive and negative values cancel out, the
            // divisions below can produce ratios outside 0 to 1.
            if (total == 0)
                return new ImpactDistribution { PositiveRatio = 0, NegativeRatio = 0, NeutralRatio = 1.0 };

            return new ImpactDistribution
            {
                PositiveRatio = totalPositive / total,
                NegativeRatio = totalNegative / total,
                NeutralRatio = totalNeutral / total
            };
        }
    }
}
