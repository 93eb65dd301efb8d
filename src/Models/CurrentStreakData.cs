/*
 * Derives the streak card data from last_slots. FromLastSlots reads each slot's session_type and
 * counts how many trailing slots share the last slot's type. The private constructor then sorts
 * that type into a category and a length tier, and the tier picks the colour.
 */
using System;
using System.Linq;
using lannotix.client.windows.Models.Rtra;
using Newtonsoft.Json.Linq;

namespace lannotix.client.windows.Models
{
    /// <summary>
    /// The current streak: the trailing run of one session type in the user document's last_slots
    /// (an array of maps {slot, session_type: SessionType name}, oldest first, one per 15-minute slot).
    /// </summary>
    public class CurrentStreakData
    {
        public const int SlotMinutes = 15;
        /// <summary>
        /// Both thresholds are counted in 15-minute slots: 4 slots is 60 minutes, the long tier. 8
        /// slots is 120 minutes, the critical tier, which only negative streaks reach.
        /// </summary>
        private const int LongSlots = 4;
        private const int CriticalSlots = 8;

        public SessionType SessionType { get; }
        public int SlotCount { get; }
        public int DurationMinutes => SlotCount * SlotMinutes;
        public StreakCategory Category { get; }
        public StreakTier Tier { get; }
        public string Color => Tier switch
        {
            StreakTier.PositiveShort => "#66BB6A",
            StreakTier.PositiveLong => "#2E7D32",
            StreakTier.NeutralShort => "#90A4AE",
            StreakTier.NeutralLong => "#607D8B",
            StreakTier.NegativeShort => "#FFA726",
            StreakTier.NegativeLong => "#EF6C00",
            _ => "#D32F2F"
        };

        private CurrentStreakData(SessionType sessionType, int slotCount)
        {
            SessionType = sessionType;
            SlotCount = slotCount;
            Category = sessionType switch
            {
                SessionType.DeepWork or SessionType.ShallowWork => StreakCategory.Positive,
                SessionType.ScreenFree => StreakCategory.Neutral,
                _ => StreakCategory.Negative
            };
            bool isLong = slotCount >= LongSlots;
            Tier = Category switch
            {
                StreakCategory.Positive => isLong ? StreakTier.PositiveLong : StreakTier.PositiveShort,
                StreakCategory.Neutral => isLong ? StreakTier.NeutralLong : StreakTier.NeutralShort,
                _ => slotCount >= CriticalSlots ? StreakTier.NegativeCritical
                    : isLong ? StreakTier.NegativeLong : StreakTier.NegativeShort
            };
        }

        /// <summary>
        /// From UserDocumentService.LastSlotsChanged's payload (last_slots' arrayValue.values); null when
        /// there are no slots or the last one names no session type.
        /// </summary>
        public static CurrentStreakData FromLastSlots(JToken slots)
        {
            // A token that is not an array, null included, is treated as having no slots.
            var types = (slots as JArray ?? new JArray())
                .Select(v => v["mapValue"]?["fields"]?["session_type"]?["stringValue"]?.ToString())
                .Select(name => Enum.TryParse(name, true, out SessionType t) ? t : (SessionType?)null)
                .ToList();
            // When the newest slot has no valid type the result is null, even if earlier slots are
            // valid.
            if (types.Count == 0 || types[^1] == null) return null;

            var last = types[^1].Value;
            int count = types.AsEnumerable().Reverse().TakeWhile(t => t == last).Count();
            return new CurrentStreakData(last, count);
        }
    }
}
