using System;
using lannotix.client.windows.Services;

namespace lannotix.client.windows.Helpers
{
    public static class DateTimeHelper
    {
        /// <summary>"never" for DateTime.MinValue, else "just now", "12 min ago", "2 hours ago".</summary>
        public static string ToRelativeTimeString(DateTime utcTime)
        {
            if (utcTime == DateTime.MinValue)
                return LocalizationService.GetLocalizedText("never", "nunca", "nunca");
            return CoachAdviceRepository.GetRelativeTimestamp(utcTime);
        }
    }
}
