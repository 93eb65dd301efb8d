namespace lannotix.client.windows.Models
{
    /// <summary>
    /// Represents the time range for app usage analysis
    /// </summary>
    public enum TimeRange
    {
        /// <summary>
        /// Free version - last 1 day only
        /// </summary>
        Last1D,

        /// <summary>
        /// Paid version feature - last 2 days
        /// </summary>
        Last2D,

        /// <summary>
        /// Paid version feature - last 3 days
        /// </summary>
        Last3D
    }

    /// <summary>
    /// Extension methods for TimeRange enum
    /// </summary>
    public static class TimeRangeExtensions
    {
        /// <summary>
        /// Gets the number of days for the time range
        /// </summary>
        public static int GetDays(this TimeRange range)
        {
            // Unrecognised values, such as integers cast to the enum, fall back to one day so
            // callers always get a positive count.
            return range switch
            {
                TimeRange.Last1D => 1,
                TimeRange.Last2D => 2,
                TimeRange.Last3D => 3,
                _ => 1
            };
        }

        /// <summary>
        /// Gets the display label for the time range
        /// </summary>
        public static string GetLabel(this TimeRange range)
        {
            // The fallback matches GetDays, so an unrecognised range is both labelled and counted
            // as one day.
            return range switch
            {
                TimeRange.Last1D => "1D",
                TimeRange.Last2D => "2D",
                TimeRange.Last3D => "3D",
                _ => "1D"
            };
        }
    }
}
