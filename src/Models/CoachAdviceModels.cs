/*
 * Plain models for the coach advice and commitment cards: the advice text with its UTC time and
 * age windows, the coach with per-language translations, and the data each card shows. A coach's
 * tagline is resolved against LocalizationService's current language each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lannotix.client.windows.Services;

namespace lannotix.client.windows.Models
{
    public class CoachAdviceDisplayData
    {
        public Coach Coach { get; set; }
        public LastAdvice Advice { get; set; }
        public string UserMode { get; set; }
    }

    public class LastAdvice
    {
        /// <summary>
        /// Ages are measured from TimestampUtc against DateTime.UtcNow on each read, so the flags
        /// change with time without any event. For example, advice 90 minutes old is displayable
        /// but not new. A future timestamp gives a negative age, which makes both flags true.
        /// </summary>
        private static readonly TimeSpan DisplayWindow = TimeSpan.FromHours(12);
        private static readonly TimeSpan NewWindow = TimeSpan.FromHours(1);

        public string Text { get; set; } = "";
        public string Method { get; set; } = "";
        public DateTime TimestampUtc { get; set; }

        /// <summary>Shown while under 12 hours old.</summary>
        public bool IsDisplayable => DateTime.UtcNow - TimestampUtc < DisplayWindow;

        /// <summary>Badged as new during its first hour.</summary>
        public bool IsNew => DateTime.UtcNow - TimestampUtc < NewWindow;
    }

    public class Coach
    {
        public string Uid { get; set; }
        public string DefaultName { get; set; } = "";
        public List<string> Types { get; set; } = new();
        /// <summary>
        /// Get-only: translations are added to this list and never replaced.
        /// </summary>
        public List<CoachTranslation> Translations { get; } = new();

        /// <summary>Translations carry no name, so the name is the default one in every language.</summary>
        public string GetLocalizedName() => DefaultName ?? "";

        /// <summary>
        /// Empty when neither the current language nor English has a translation, or when the
        /// tagline is null.
        /// </summary>
        public string GetLocalizedTagline() => GetTranslation()?.Tagline ?? "";

        /// <summary>The current language's translation, else English, else none.</summary>
        private CoachTranslation GetTranslation()
        {
            var lang = LocalizationService.CurrentLanguageCode;
            // Language codes are compared exactly and case-sensitively, for example "pt", and the
            // first match wins.
            return Translations.FirstOrDefault(t => t.Language == lang) ?? Translations.FirstOrDefault(t => t.Language == "en");
        }
    }

    public class CoachTranslation
    {
        public string Language { get; set; }
        public string Description { get; set; }
        public string Quote { get; set; }
        public string Tagline { get; set; }
    }

    public class CommitmentDisplayData
    {
        public string AvatarUrl { get; set; }
        public string Description { get; set; }
        public string UserMode { get; set; }
    }
}
