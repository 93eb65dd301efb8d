using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using lannotix.client.windows.Helpers;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;
using Serilog;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;

namespace lannotix.client.windows.Controls
{
    /// <summary>
    /// Renders a fetched commitment as a "pill"-style card.
    ///
    /// Animations are limited to an opacity shimmer while loading and a scale
    /// pulse on the glow ellipse. Neither depends on mouse input.
    ///
    /// Two palettes: WELLNESS (red) and PRODUCTIVITY (purple).
    /// </summary>
    public partial class CommitmentCard : UserControl
    {
        // ─────────────────────────────────────────────────────
        // Theme constants
        // ─────────────────────────────────────────────────────
        private static class WellnessTheme
        {
            public const string CardGradientStart = "#4D0001";   // Dark red
            public const string CardGradientEnd   = "#1A0D1A";   // Deep dark red-purple
            public const string BadgeBg           = "#FF0003";
            public const string BadgeText         = "#FFFFFF";
            public const string GlowColor         = "#4DFF0003";
            public const string BorderStart       = "#FF00F1";   // Neon pink border
            public const string BorderEnd         = "#FF0003";   // Vibrant red border
            public const string PlaceholderBg     = "#FF0003";
        }

        private static class ProductivityTheme
        {
            public const string CardGradientStart = "#3D1A66";   // Vivid mid-tone violet
            public const string CardGradientEnd   = "#1A0D2E";   // Deep purple
            
            public const string BadgeBg           = "#6B00FF";   // Pure purple
            public const string BadgeText         = "#FFFFFF";   // White text for readability against purple
            public const string GlowColor         = "#4D6B00FF"; // Pure purple at 30% alpha
            public const string BorderStart       = "#A900FF";   // Neon purple border
            public const string BorderEnd         = "#6B00FF";   // Pure purple border
            public const string PlaceholderBg     = "#6B00FF";
        }

        // ─────────────────────────────────────────────────────
        // Mutable state
        // ─────────────────────────────────────────────────────
        private CommitmentDisplayData? _currentData;
        private Storyboard? _shimmerStoryboard;
        private Storyboard? _glowStoryboard;

        public CommitmentCard()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        // ─────────────────────────────────────────────────────
        // Lifecycle
        // ─────────────────────────────────────────────────────
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when Loaded fires again after the
            // card has been re-parented; WPF raises Loaded each time the element joins a visual
            // tree.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            LocalizationService.LanguageChanged += OnLanguageChanged;

            // OnUnloaded stopped the animations: a card that already shows data resumes its glow
            // pulse, an empty one its shimmer.
            if (_currentData != null) StartGlowAnimation();
            else StartShimmerAnimation();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The static LanguageChanged event would otherwise hold a reference to this card after
            // it leaves the tree.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            StopAnimations();
        }

        private void OnLanguageChanged(object? sender, LanguageChangedEventArgs args)
        {
        }

        /// <summary>
        /// Populates the card with fresh commitment data and stops the shimmer placeholder.
        /// </summary>
        public void UpdateFromData(CommitmentDisplayData data)
        {
            if (data == null)
            {
                return;
            }

            _currentData = data;
            
            // Only a UserMode equal to "quit_scrolling", ignoring case, selects the red palette;
            // null, empty or any other value falls through to the purple one.
            bool isWellness = string.Equals(data.UserMode, "quit_scrolling", StringComparison.OrdinalIgnoreCase);

            ApplyTheme(isWellness);

            DescriptionText.Text = data.Description;
            // The shimmer must stop before the rectangle is collapsed so its Forever animation
            // does not keep running on a hidden element.
            StopShimmerAnimation();
            ShimmerRect.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;
            // StartGlowAnimation stops any running glow first, so repeated updates never stack two
            // pulse storyboards.
            StartGlowAnimation();

            // Reset placeholder letter and re-show (in case the card is being re-used)
            PlaceholderInitial.Text = !string.IsNullOrEmpty(data.Description)
                ? data.Description.Substring(0, 1).ToUpperInvariant()
                : "?";
            // Both placeholder parts are shown again on every update so a card reused for new data
            // does not keep showing the previous avatar state before the new image arrives.
            AvatarPlaceholder.Visibility = Visibility.Visible;
            PlaceholderInitial.Visibility = Visibility.Visible;

            // Kick off avatar load — when the bitmap is ready, the placeholder hides itself
            _ = LoadAvatarAsync(data.AvatarUrl);
        }

        /// <summary>
        /// Paints all themed brushes (card gradient, badge, glow, border, placeholder) per the active palette.
        /// </summary>
        private void ApplyTheme(bool isWellness)
        {
            // Every palette has the same eight slots, so both branches must assign all of them for
            // the compiler's definite assignment to pass.
            string cardStart, cardEnd, badgeBg, badgeText, glow, borderStart, borderEnd, placeholder;

            if (isWellness)
            {
                cardStart   = WellnessTheme.CardGradientStart;
                cardEnd     = WellnessTheme.CardGradientEnd;
                badgeBg     = WellnessTheme.BadgeBg;
                badgeText   = WellnessTheme.BadgeText;
                glow        = WellnessTheme.GlowColor;
                borderStart = WellnessTheme.BorderStart;
                borderEnd   = WellnessTheme.BorderEnd;
                placeholder = WellnessTheme.PlaceholderBg;
            }
            else
            {
                cardStart   = ProductivityTheme.CardGradientStart;
                cardEnd     = ProductivityTheme.CardGradientEnd;
                badgeBg     = ProductivityTheme.BadgeBg;
                badgeText   = ProductivityTheme.BadgeText;
                glow        = ProductivityTheme.GlowColor;
                borderStart = ProductivityTheme.BorderStart;
                borderEnd   = ProductivityTheme.BorderEnd;
                placeholder = ProductivityTheme.PlaceholderBg;
            }

            // ConvertFromString throws on a malformed string, so every theme constant must be a
            // valid "#RRGGBB" or "#AARRGGBB" value. For example, "#4DFF0003" is the colour #FF0003
            // at alpha 0x4D, which is 77 of 255, about 30%.
            CardGradientStart.Color  = (Color)ColorConverter.ConvertFromString(cardStart);
            CardGradientEnd.Color    = (Color)ColorConverter.ConvertFromString(cardEnd);
            BadgeBgBrush.Color       = (Color)ColorConverter.ConvertFromString(badgeBg);
            BadgeTextBrush.Color     = (Color)ColorConverter.ConvertFromString(badgeText);
            GlowBrush.Color          = (Color)ColorConverter.ConvertFromString(glow);
            BorderGradientStart.Color= (Color)ColorConverter.ConvertFromString(borderStart);
            BorderGradientEnd.Color  = (Color)ColorConverter.ConvertFromString(borderEnd);
            PlaceholderBgBrush.Color = (Color)ColorConverter.ConvertFromString(placeholder);
        }

        /// <summary>
        /// Loads the avatar from the commitment's avatar URL.
        /// When successful, hides placeholder elements and shows the image.
        /// On failure, keeps the initials placeholder visible.
        /// </summary>
        private async Task LoadAvatarAsync(string? url)
        {
            try
            {
                // After the await, execution resumes on the UI thread captured by the caller,
                // which the brush and visibility changes below require.
                var bitmap = await CommitmentAvatarCache.GetAvatarAsync(url);
                // A later update with another avatar owns the image now.
                if (url != _currentData?.AvatarUrl) return;
                // A null bitmap leaves the letter placeholder in place, just like a failure does.
                if (bitmap != null)
                {
                    // The image ellipse is drawn beneath the placeholder in the same grid, so the
                    // placeholder must be collapsed for the bitmap to show.
                    AvatarBrush.ImageSource = bitmap;
                    AvatarPlaceholder.Visibility = Visibility.Collapsed;
                    PlaceholderInitial.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CommitmentCard: Failed to load avatar from {Url}", url);
                // Keep the initials placeholder visible as a fallback
            }
        }

        // ─────────────────────────────────────────────────────
        // Mouse-independent animations
        // ─────────────────────────────────────────────────────

        /// <summary>
        /// Slow 1.5s opacity sine-wave on the shimmer rectangle while loading.
        /// Stored as a storyboard so we can stop it once data populates.
        /// </summary>
        private void StartShimmerAnimation()
        {
            try
            {
                var opacityAnim = new DoubleAnimation
                {
                    From = 0.3,
                    To = 0.8,
                    Duration = TimeSpan.FromMilliseconds(1500),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };

                // The storyboard is kept in a field so StopShimmerAnimation can stop it; without
                // it the Forever animation could not be ended.
                _shimmerStoryboard = new Storyboard();
                Storyboard.SetTarget(opacityAnim, ShimmerRect);
                Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(UIElement.OpacityProperty));
                _shimmerStoryboard.Children.Add(opacityAnim);
                // Begin is called without a containing object, so Stop on the same storyboard may
                // not release the value. The direct BeginAnimation(null) in StopShimmerAnimation
                // clears it explicitly.
                _shimmerStoryboard.Begin();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CommitmentCard: Failed to start shimmer animation");
            }
        }

        private void StopShimmerAnimation()
        {
            try
            {
                _shimmerStoryboard?.Stop();
                _shimmerStoryboard = null;
                // A null animation removes every clock on Opacity, leaving the rectangle at its
                // local 0.3 value.
                ShimmerRect.BeginAnimation(UIElement.OpacityProperty, null);
            }
            catch { /* ignore stop errors */ }
        }

        /// <summary>
        /// Gentle 2s breathing pulse on the glow ellipse—scale 100% ↔ 105%.
        /// </summary>
        private void StartGlowAnimation()
        {
            try
            {
                // A full cycle lasts 4 s, 2 s out to 105% and 2 s back, because AutoReverse
                // doubles the Duration.
                StopGlowAnimation();

                var scaleXAnim = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.05,
                    Duration = TimeSpan.FromMilliseconds(2000),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };

                var scaleYAnim = new DoubleAnimation
                {
                    From = 1.0,
                    To = 1.05,
                    Duration = TimeSpan.FromMilliseconds(2000),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };

                _glowStoryboard = new Storyboard();
                Storyboard.SetTarget(scaleXAnim, GlowEllipse);
                // These paths resolve through GlowEllipse.RenderTransform, so that transform must
                // stay a ScaleTransform, or the storyboard throws and the warning below is logged.
                Storyboard.SetTargetProperty(scaleXAnim, new PropertyPath("RenderTransform.ScaleX"));
                Storyboard.SetTarget(scaleYAnim, GlowEllipse);
                Storyboard.SetTargetProperty(scaleYAnim, new PropertyPath("RenderTransform.ScaleY"));
                _glowStoryboard.Children.Add(scaleXAnim);
                _glowStoryboard.Children.Add(scaleYAnim);
                _glowStoryboard.Begin();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "CommitmentCard: Failed to start glow animation");
            }
        }

        private void StopGlowAnimation()
        {
            try
            {
                _glowStoryboard?.Stop();
                _glowStoryboard = null;
                // Clearing on GlowScale itself releases the scale the storyboard animated,
                // restoring ScaleX and ScaleY to 1.
                GlowScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                GlowScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            }
            catch { /* ignore */ }
        }

        private void StopAnimations()
        {
            StopShimmerAnimation();
            StopGlowAnimation();
        }
    }
}
