/*
 * Renders one coach's advice in a themed card: UpdateFromAdvice stores the data, swaps the loading
 * panel for the ready panel, recolors brushes for the quit_scrolling or default palette, fills
 * name, tagline, badge and timestamp, then renders markdown through SimpleMarkdownParser. Advice
 * over 500 characters is cut to a prefix, with a toggle that flips _isExpanded and re-renders. The
 * avatar loads asynchronously and is dropped if a newer update has switched coach by then. While
 * loaded, the card listens for language changes and replays UpdateFromAdvice with the stored data
 * on its dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lannotix.client.windows.Helpers;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;
using Serilog;

namespace lannotix.client.windows.Controls
{
    /// <summary>
    /// Expandable coach advice display for RTRA.
    /// Shows coach avatar, name, tagline, advice text (collapsible), and timestamp.
    /// </summary>
    public partial class CoachAdviceCard : UserControl
    {
        /// <summary>
        /// This counts characters, not lines: only text longer than this gets the toggle, and while
        /// collapsed it is cut to exactly this many characters plus an ellipsis.
        /// </summary>
        private const int EXPAND_THRESHOLD = 500;
        /// <summary>
        /// Line caps become pixel heights at 19 px per line: 8 × 19 = 152 collapsed, 12 × 19 = 228
        /// expanded.
        /// </summary>
        private const int MAX_COLLAPSED_LINES = 8;
        private const int MAX_EXPANDED_LINES = 12;

        /// <summary>
        /// This carries over between UpdateFromAdvice calls while the text stays long, so a
        /// language re-render keeps the expanded state; it resets only when new text fits under the
        /// threshold.
        /// </summary>
        private bool _isExpanded;
        private string _fullAdviceText = "";
        /// <summary>
        /// The last accepted data, read by the language handler to re-render, by RenderAdviceText
        /// to pick colors, and by LoadAvatarAsync to discard stale avatars.
        /// </summary>
        private CoachAdviceDisplayData? _currentData;

        // Theme colors
        private static class DeepWorkTheme
        {
            /// <summary>
            /// The #AARRGGBB form gives the accent hue with partial alpha for the glow.
            /// </summary>
            public const string GlowColor = "#666E5AFA";
            public const string AccentColor = "#6E5AFA";
            public const string PrimaryText = "#D0D4F6";
            public const string BadgeStart = "#6E5AFA";
            public const string BadgeEnd = "#6E8BFF";
            public const string PlaceholderBg = "#6E5AFA";
        }

        private static class QuitScrollingTheme
        {
            public const string GlowColor = "#66FF00DE";
            public const string AccentColor = "#FF00DE";
            public const string PrimaryText = "#D0D4F6";
            public const string BadgeStart = "#FF00DE";
            public const string BadgeEnd = "#FF595E";
            public const string PlaceholderBg = "#FF00DE";
        }

        public CoachAdviceCard()
        {
            InitializeComponent();

            // Subscribe to language changes
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding means repeated Loaded events leave at most one subscription
            // to the static event.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // A static event's delegate references this instance, so without unsubscribing, an
            // unloaded card would stay alive and keep re-rendering.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged(object sender, LanguageChangedEventArgs args)
        {
            // Re-render current advice text with new language
            if (_currentData != null)
            {
                try
                {
                    // BeginInvoke only queues the re-render, so the catch covers scheduling;
                    // exceptions thrown later inside UpdateFromAdvice are not caught here.
                    Dispatcher.BeginInvoke(() =>
                    {
                        UpdateFromAdvice(_currentData);
                    });
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "CoachAdviceCard: Error updating on language change");
                }
            }
        }

        /// <summary>
        /// Update the card with advice data.
        /// </summary>
        public void UpdateFromAdvice(CoachAdviceDisplayData data)
        {
            // Incomplete data is ignored, leaving the previous content and _currentData untouched.
            if (data?.Advice == null || data.Coach == null) return;

            // This is stored before the avatar load starts, so LoadAvatarAsync compares its result
            // against this coach.
            _currentData = data;

            // Hide loading, show content
            ShowLoading(false);

            // Apply theme based on user mode
            bool isQuitScrolling = string.Equals(data.UserMode, "quit_scrolling", StringComparison.OrdinalIgnoreCase);
            // Any other mode, including null, compared case-insensitively, falls back to the deep
            // work palette.
            ApplyTheme(isQuitScrolling);

            // Coach info
            CoachNameText.Text = data.Coach.GetLocalizedName();
            CoachTaglineText.Text = data.Coach.GetLocalizedTagline();

            // Placeholder initial (first letter of coach name)
            var defaultName = data.Coach.DefaultName;
            // For example, DefaultName "coach" gives "C", and a null or empty name gives "?".
            PlaceholderInitial.Text = !string.IsNullOrEmpty(defaultName) ? defaultName.Substring(0, 1).ToUpperInvariant() : "?";

            // Load avatar
            _ = LoadAvatarAsync(data.Coach.Uid);

            // NEW badge
            if (data.Advice.IsNew)
            {
                NewBadge.Visibility = Visibility.Visible;
                NewBadgeText.Text = LocalizationService.GetLocalizedText("NEW", "NUEVO", "NOVO");
            }
            else
            {
                NewBadge.Visibility = Visibility.Collapsed;
            }

            // Advice text with expand/collapse
            _fullAdviceText = data.Advice.Text;
            // Rendering uses the current _isExpanded, which may still be true from the previous
            // long advice.
            RenderAdviceText();

            // Show/hide expand toggle
            if (_fullAdviceText.Length > EXPAND_THRESHOLD)
            {
                ExpandToggle.Visibility = Visibility.Visible;
                UpdateExpandToggleText();
            }
            else
            {
                ExpandToggle.Visibility = Visibility.Collapsed;
                // Short text never truncates, so the flag is cleared and the next long advice
                // starts collapsed.
                _isExpanded = false;
            }

            // Timestamp
            UpdateTimestamp(data.Advice.TimestampUtc);
        }

        /// <summary>
        /// Update just the timestamp (called periodically).
        /// </summary>
        public void UpdateTimestamp(DateTime utcTimestamp)
        {
            TimestampText.Text = CoachAdviceRepository.GetRelativeTimestamp(utcTimestamp);
        }

        /// <summary>
        /// Show or hide the loading state.
        /// </summary>
        public void ShowLoading(bool isLoading)
        {
            LoadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            ReadyPanel.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ApplyTheme(bool isQuitScrolling)
        {
            var glowColor = isQuitScrolling ? QuitScrollingTheme.GlowColor : DeepWorkTheme.GlowColor;
            var accentColor = isQuitScrolling ? QuitScrollingTheme.AccentColor : DeepWorkTheme.AccentColor;
            var textColor = isQuitScrolling ? QuitScrollingTheme.PrimaryText : DeepWorkTheme.PrimaryText;
            var badgeStart = isQuitScrolling ? QuitScrollingTheme.BadgeStart : DeepWorkTheme.BadgeStart;
            var badgeEnd = isQuitScrolling ? QuitScrollingTheme.BadgeEnd : DeepWorkTheme.BadgeEnd;
            var placeholderColor = isQuitScrolling ? QuitScrollingTheme.PlaceholderBg : DeepWorkTheme.PlaceholderBg;

            // ConvertFromString accepts both #RRGGBB and #AARRGGBB; the brushes are changed in
            // place, so every element painted with them recolors without reassigning.
            GlowBrush.Color = (Color)ColorConverter.ConvertFromString(glowColor);
            TaglineBrush.Color = (Color)ColorConverter.ConvertFromString(accentColor);
            QuoteMarkBrush.Color = (Color)ColorConverter.ConvertFromString(accentColor);
            AdviceTextBrush.Color = (Color)ColorConverter.ConvertFromString(textColor);
            ExpandToggleBrush.Color = (Color)ColorConverter.ConvertFromString(accentColor);
            BadgeGradientStart.Color = (Color)ColorConverter.ConvertFromString(badgeStart);
            BadgeGradientEnd.Color = (Color)ColorConverter.ConvertFromString(badgeEnd);
            PlaceholderBrush.Color = (Color)ColorConverter.ConvertFromString(placeholderColor);
        }

        private void RenderAdviceText()
        {
            AdviceTextBlock.Inlines.Clear();

            string textToRender;
            // For example, 620-character text while collapsed renders characters 0–499 plus "...",
            // 503 characters in all.
            if (!_isExpanded && _fullAdviceText.Length > EXPAND_THRESHOLD)
            {
                textToRender = _fullAdviceText.Substring(0, EXPAND_THRESHOLD) + "...";
                AdviceTextBlock.MaxHeight = MAX_COLLAPSED_LINES * 19; // ~19px per line at 13px font
            }
            else
            {
                textToRender = _fullAdviceText;
                AdviceTextBlock.MaxHeight = MAX_EXPANDED_LINES * 19;
            }

            // Determine theme colors
            var isQuitScrolling = string.Equals(_currentData?.UserMode, "quit_scrolling", StringComparison.OrdinalIgnoreCase);
            var accentColor = isQuitScrolling ? QuitScrollingTheme.AccentColor : DeepWorkTheme.AccentColor;
            // Links use the primary text color, while bullets use the accent color.
            var linkColor = BrushCache.Get(isQuitScrolling ? QuitScrollingTheme.PrimaryText : DeepWorkTheme.PrimaryText);
            var bulletColor = BrushCache.Get(accentColor);
            var inlines = SimpleMarkdownParser.Parse(textToRender,
                linkColor: linkColor, bulletColor: bulletColor, fontSize: 13);
            foreach (var inline in inlines)
                AdviceTextBlock.Inlines.Add(inline);
        }

        private void ExpandToggle_Click(object sender, MouseButtonEventArgs e)
        {
            _isExpanded = !_isExpanded;
            // The text re-renders before the label updates, so both reflect the flipped state.
            RenderAdviceText();
            UpdateExpandToggleText();
        }

        private void UpdateExpandToggleText()
        {
            ExpandToggle.Text = _isExpanded
                ? LocalizationService.GetLocalizedText("Show less", "Ver menos", "Ver menos")
                : LocalizationService.GetLocalizedText("Show more", "Ver mas", "Ver mais");
        }

        private async Task LoadAvatarAsync(string coachId)
        {
            try
            {
                // Without ConfigureAwait, the continuation resumes on the caller's synchronization
                // context, which is the dispatcher when started from UpdateFromAdvice on the UI
                // thread, so the elements below can be touched directly.
                var avatarImage = await AvatarCache.GetAvatarAsync(coachId);
                // A later update for another coach owns the avatar now.
                if (_currentData?.Coach?.Uid != coachId) return;
                if (avatarImage != null)
                {
                    // Placeholder hidden only when an image arrives; a null result shows the
                    // initial instead of the previous coach's image.
                    AvatarBrush.ImageSource = avatarImage;
                    AvatarPlaceholder.Visibility = Visibility.Collapsed;
                    PlaceholderInitial.Visibility = Visibility.Collapsed;
                }
                else
                {
                    AvatarBrush.ImageSource = null;
                    AvatarPlaceholder.Visibility = Visibility.Visible;
                    PlaceholderInitial.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                // A failure only logs, and whatever image or placeholder was showing stays as it
                // was.
                Log.Warning(ex, "CoachAdviceCard: Failed to load avatar for {CoachId}", coachId);
            }
        }
    }
}
