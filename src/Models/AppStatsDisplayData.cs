/*
 * Holds the data an app-stats view shows: a focus-impact state, the selected time range, a user
 * mode string and follower counts. The state is built through static factories for the loading,
 * empty, error and success cases, and only the success case fills the app list and totals, which
 * it derives from the apps it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lannotix.client.windows.Models
{
    public class AppStatsDisplayData
    {
        /// <summary>
        /// Starts in the Loading state, so a new instance reads as loading until a result is
        /// assigned.
        /// </summary>
        public FocusImpactState State { get; set; } = FocusImpactState.CreateLoading();
        public TimeRange CurrentTimeRange { get; set; }
        public string UserMode { get; set; } = "";
    }

    public class FocusImpactState
    {
        public FocusImpactStateType Type { get; set; }
        public string ErrorMessage { get; set; } = "";
        public bool CanRetry { get; set; }
        public AppUsageInfo TopApp { get; set; }
        public List<AppUsageInfo> AllApps { get; set; } = new();
        public long TotalFocusTimeMs { get; set; }
        public long TotalLimitedTimeMs { get; set; }

        public static FocusImpactState CreateLoading()
        {
            return new FocusImpactState { Type = FocusImpactStateType.Loading };
        }

        public static FocusImpactState CreateEmpty()
        {
            return new FocusImpactState { Type = FocusImpactStateType.Empty };
        }

        public static FocusImpactState CreateError(string message, bool canRetry)
        {
            return new FocusImpactState
            {
                Type = FocusImpactStateType.Error,
                ErrorMessage = message,
                CanRetry = canRetry
            };
        }

        /// <summary>
        /// Sorts apps by usage, longest first, and ties keep their input order. For example, an app
        /// with 30000 ms Positive and one with 10000 ms Negative give TopApp the 30000 app,
        /// TotalFocusTimeMs 30000 and TotalLimitedTimeMs 10000. Apps with any other impact count in
        /// neither total. An empty list gives a null TopApp and zero totals.
        /// </summary>
        public static FocusImpactState CreateSuccess(List<AppUsageInfo> apps)
        {
            var sortedApps = apps.OrderByDescending(a => a.UsageTimeMs).ToList();
            return new FocusImpactState
            {
                Type = FocusImpactStateType.Success,
                TopApp = sortedApps.FirstOrDefault(),
                AllApps = sortedApps,
                TotalFocusTimeMs = sortedApps.Where(a => a.CurrentImpactType == ImpactType.Positive).Sum(a => a.UsageTimeMs),
                TotalLimitedTimeMs = sortedApps.Where(a => a.CurrentImpactType == ImpactType.Negative).Sum(a => a.UsageTimeMs)
            };
        }
    }
    public class CircleDisplayData
    {
        public int FollowerCount { get; set; }
        public int FollowingCount { get; set; }
        public int Kudos12hCount { get; set; }
    }
}
