/*
 * Shows the user's current streak as a header with an icon, a localized title, the duration and a
 * category badge, then a row of coloured slot blocks ending in a pulsing "NOW" block, and an
 * explanation line. UpdateStreak is the main entry point. It keeps the data in _lastData so that
 * language changes and reloads can redraw it, and UpdateLiveSessionType can recolour just the live
 * block. RenderSlotBlocks clears the whole row, so UpdateLiveBlock must run after it to append the
 * live elements again. Each pulse animation lives in its own storyboard field, and its start
 * method does nothing while that field is set, so it must be stopped before it is restarted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using lannotix.client.windows.Models;
using lannotix.client.windows.Models.Rtra;
using MaterialDesignThemes.Wpf;
using System.Windows.Media.Animation;
using Serilog;
using lannotix.client.windows.Services;
using lannotix.client.windows.Helpers;

namespace lannotix.client.windows.Controls
{
    /// <summary>
    /// Control visual que muestra la racha actual del usuario.
    /// Muestra un bloque de color por cada intervalo de la racha, hasta un máximo visible.
    /// </summary>
    public partial class CurrentStreakBar : UserControl
    {
        // Maximum number of slot blocks to render (to avoid UI overflow for extremely long streaks)
        private const int MAX_VISIBLE_BLOCKS = 20;
        
        /// <summary>
        /// Pulses the category badge while the tier is NegativeCritical; null means no pulse is
        /// running.
        /// </summary>
        private Storyboard? _criticalPulseStoryboard;
        /// <summary>
        /// Pulses the live rectangle; it is non-null only while that animation runs.
        /// </summary>
        private Storyboard? _livePulseStoryboard;
        /// <summary>
        /// The last value passed to UpdateStreak, possibly null; language changes, reloads and
        /// live-type updates redraw from it.
        /// </summary>
        private CurrentStreakData? _lastData;
        /// <summary>
        /// Once set by UpdateLiveSessionType, it stays set across later UpdateStreak calls and
        /// overrides the streak's own session type for the live block colour.
        /// </summary>
        private SessionType? _currentLiveSessionType;
        /// <summary>
        /// Points at the live rectangle currently in SlotBlocks, so the live pulse can target it
        /// and reset its opacity.
        /// </summary>
        private Rectangle? _liveBlockRef;

        public CurrentStreakBar()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps a repeated Loaded event from subscribing
            // twice; the removal in OnUnloaded stops the event from keeping a reference to an
            // unloaded control.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            LocalizationService.LanguageChanged += OnLanguageChanged;
            // OnUnloaded stopped the live and critical pulses; redrawing the shown streak starts them again.
            if (_lastData != null) UpdateStreak(_lastData);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            StopCriticalPulseAnimation();
            StopLivePulseAnimation();
        }

        private void OnLanguageChanged(object? sender, LanguageChangedEventArgs args)
        {
            if (_lastData != null)
            {
                try
                {
                    // The lambda reads _lastData when it runs on the UI thread, not when it is
                    // queued, so it draws the newest data, which may by then be null and collapse
                    // the control. The catch only covers the queuing, because exceptions thrown
                    // inside UpdateStreak surface later on the dispatcher.
                    Dispatcher.BeginInvoke(() => UpdateStreak(_lastData));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "CurrentStreakBar: Error on language change");
                }
            }
        }

        /// <summary>
        /// Updates the live session block type.
        /// </summary>
        public void UpdateLiveSessionType(SessionType sessionType)
        {
            _currentLiveSessionType = sessionType;
            // If no streak data exists yet, only the type is stored; UpdateLiveBlock then stops
            // the pulse and returns, and the type is used on the next UpdateStreak.
            UpdateLiveBlock();
        }

        /// <summary>
        /// Actualiza el display con los datos de la racha
        /// </summary>
        public void UpdateStreak(CurrentStreakData? data)
        {
            // Caching happens before the null check, so a null also clears what later redraws will
            // use.
            _lastData = data;

            if (data == null)
            {
                Visibility = Visibility.Collapsed;
                StopCriticalPulseAnimation();
                StopLivePulseAnimation();
                return;
            }

            Visibility = Visibility.Visible;

            // Update icon
            SessionIcon.Kind = GetIconForSessionType(data.SessionType);
            SessionIcon.Foreground = System.Windows.Media.Brushes.White;

            // Update titles
            StreakTitle.Text = GetStreakTitle(data.SessionType);
            DurationText.Text = FormatDuration(data.DurationMinutes);

            // Update category badge
            var (badgeBg, badgeText) = GetCategoryColors(data.Category);
            // GetCategoryColors ignores the category, so every badge gets a translucent white
            // background with white text.
            CategoryBadge.Background = BrushCache.Get(badgeBg);
            CategoryText.Foreground = BrushCache.Get(badgeText);
            CategoryText.Text = GetCategoryLabel(data.Category);

            // Render slot blocks
            RenderSlotBlocks(data.SlotCount, data.Color);

            // Render live block if there's an active session
            UpdateLiveBlock();

            // Update explanation text
            ExplanationText.Text = GetExplanation(data);

            // Start/stop critical pulse animation
            if (data.Tier == StreakTier.NegativeCritical)
            {
                // Both start and stop are no-ops when already in that state, so calling them on
                // every update is harmless.
                StartCriticalPulseAnimation();
            }
            else
            {
                StopCriticalPulseAnimation();
            }
        }

        private void UpdateLiveBlock()
        {
            if (_lastData == null)
            {
                StopLivePulseAnimation();
                return;
            }

            // Remove previous live block elements if any
            StopLivePulseAnimation();
            // The stop must come first, while _liveBlockRef still points at the old rectangle: it
            // clears that rectangle's animation and nulls the storyboard, which would otherwise
            // make StartLivePulseAnimation return early for the new rectangle.
            RemoveLiveElements();

            // Determine live block color: use current session type if available, otherwise the streak's session type
            string liveColorHex = RtraConstants.GetSessionTypeColor(_currentLiveSessionType ?? _lastData.SessionType);

            // The live rectangle is 10 by 10, slightly larger than the 8 by 8 slot blocks. The Tag
            // lets RemoveLiveElements find it among the plain slot rectangles.
            var liveRect = new Rectangle
            {
                Width = 10,
                Height = 10,
                RadiusX = 2,
                RadiusY = 2,
                Fill = BrushCache.Get(liveColorHex),
                Stroke = BrushCache.Get("#80FFFFFF"),
                StrokeThickness = 1,
                Margin = new Thickness(2, 0, 1, 0),
                Tag = "LiveBlock"
            };

            var nowLabel = new TextBlock
            {
                Text = "NOW",
                FontSize = 7,
                FontWeight = FontWeights.Bold,
                Foreground = BrushCache.Get("#80FFFFFF"),
                FontFamily = (FontFamily)FindResource("Poppins"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
                Tag = "LiveBlock"
            };

            // The live block is added whenever streak data exists, after the slot blocks, so it
            // always sits at the end of the row.
            SlotBlocks.Items.Add(liveRect);
            SlotBlocks.Items.Add(nowLabel);
            _liveBlockRef = liveRect;
            
            StartLivePulseAnimation();
        }

        private void RemoveLiveElements()
        {
            // Walking backwards keeps RemoveAt from shifting the indices of items not yet checked.
            for (int i = SlotBlocks.Items.Count - 1; i >= 0; i--)
            {
                if (SlotBlocks.Items[i] is FrameworkElement elem && elem.Tag as string == "LiveBlock")
                {
                    SlotBlocks.Items.RemoveAt(i);
                }
            }
            _liveBlockRef = null;
        }

        private void RenderSlotBlocks(int count, string colorHex)
        {
            // Clearing also drops any live elements, but _liveBlockRef keeps pointing at the
            // removed rectangle until UpdateLiveBlock replaces it.
            SlotBlocks.Items.Clear();

            // One brush is shared by every block in the row.
            var brush = BrushCache.Get(colorHex);
            var borderBrush = BrushCache.Get("#80FFFFFF");
            // A count of 35 draws 20 blocks; zero or a negative count draws none.
            int blocksToRender = Math.Min(count, MAX_VISIBLE_BLOCKS);

            for (int i = 0; i < blocksToRender; i++)
            {
                var rect = new Rectangle
                {
                    Width = 8,
                    Height = 8,
                    RadiusX = 2,
                    RadiusY = 2,
                    Fill = brush,
                    Stroke = borderBrush,
                    StrokeThickness = 1,
                    Margin = new Thickness(1, 0, 1, 0)
                };

                SlotBlocks.Items.Add(rect);
            }
        }

        private static string GetStreakTitle(SessionType type)
        {
            // Always localized via LocalizationService.GetLocalizedText
            var enText = $"{type} Streak";
            var esText = type switch
            {
                SessionType.DeepWork => "Racha de DeepWork",
                SessionType.ShallowWork => "Racha de ShallowWork",
                SessionType.DispersedMode => "Racha de DispersedMode",
                SessionType.ScreenSink => "Racha de ScreenSink",
                SessionType.ScreenFree => "Racha de ScreenFree",
                _ => "Racha"
            };
            var ptText = type switch
            {
                SessionType.DeepWork => "Sequencia de DeepWork",
                SessionType.ShallowWork => "Sequencia de ShallowWork",
                SessionType.DispersedMode => "Sequencia de DispersedMode",
                SessionType.ScreenSink => "Sequencia de ScreenSink",
                SessionType.ScreenFree => "Sequencia de ScreenFree",
                _ => "Sequencia"
            };
            // GetLocalizedText receives all three variants and chooses one; the switches build
            // every variant each call.
            return LocalizationService.GetLocalizedText(enText, esText, ptText);
        }

        private static string GetExplanation(CurrentStreakData data)
        {
            int slotCount = data.SlotCount;
            var type = data.SessionType;

            // Slot count and session type appear in the text as given. A category outside these
            // three yields an empty explanation.
            return data.Category switch
            {
                StreakCategory.Positive => LocalizationService.GetLocalizedText(
                    $"{slotCount} consecutive slots of {type}. You're in a productive flow — keep it up!",
                    $"{slotCount} intervalos consecutivos de {type}. Estas en un flujo productivo, sigue asi!",
                    $"{slotCount} intervalos consecutivos de {type}. Voce esta em um fluxo produtivo, continue assim!"),
                StreakCategory.Negative => LocalizationService.GetLocalizedText(
                    $"{slotCount} consecutive slots of {type}. Consider taking a break or switching tasks.",
                    $"{slotCount} intervalos consecutivos de {type}. Considera tomar un descanso o cambiar de tarea.",
                    $"{slotCount} intervalos consecutivos de {type}. Considere fazer uma pausa ou mudar de tarefa."),
                StreakCategory.Neutral => LocalizationService.GetLocalizedText(
                    $"{slotCount} consecutive slots away from screen. Good for recharging!",
                    $"{slotCount} intervalos consecutivos lejos de la pantalla. Bien para recargar!",
                    $"{slotCount} intervalos consecutivos longe da tela. Bom para recarregar!"),
                _ => ""
            };
        }

        private static string GetCategoryLabel(StreakCategory category)
        {
            // Unknown categories fall back to the Neutral label in every language.
            var enText = category switch
            {
                StreakCategory.Positive => "Positive",
                StreakCategory.Negative => "Negative",
                StreakCategory.Neutral => "Neutral",
                _ => "Neutral"
            };
            var esText = category switch
            {
                StreakCategory.Positive => "Positiva",
                StreakCategory.Negative => "Negativa",
                StreakCategory.Neutral => "Neutra",
                _ => "Neutra"
            };
            var ptText = category switch
            {
                StreakCategory.Positive => "Positiva",
                StreakCategory.Negative => "Negativa",
                StreakCategory.Neutral => "Neutra",
                _ => "Neutra"
            };
            return LocalizationService.GetLocalizedText(enText, esText, ptText);
        }

        private static PackIconKind GetIconForSessionType(SessionType type)
        {
            // Values without a mapping show the Help icon instead of failing.
            return type switch
            {
                SessionType.DeepWork => PackIconKind.Brain,
                SessionType.ShallowWork => PackIconKind.Email,
                SessionType.DispersedMode => PackIconKind.Tv,
                SessionType.ScreenSink => PackIconKind.MonitorOff,
                SessionType.ScreenFree => PackIconKind.RunFast,
                _ => PackIconKind.Help
            };
        }

        private static (Color BgColor, Color FgColor) GetCategoryColors(StreakCategory category)
        {
            // Alpha 30 out of 255 gives a faint white tint over whatever lies behind the badge.
            var white = System.Windows.Media.Color.FromArgb(30, 255, 255, 255);
            return (white, System.Windows.Media.Colors.White);
        }

        private static string FormatDuration(int minutes)
        {
            // 135 minutes gives 2 hours and 15 minutes, "2h 15m"; 120 gives "2h" because the zero
            // minutes are dropped; 45 stays "45m".
            if (minutes >= 60)
            {
                int hours = minutes / 60;
                int mins = minutes % 60;
                return mins > 0 ? $"{hours}h {mins}m" : $"{hours}h";
            }
            // Values under 60, including negative ones, are shown as plain minutes.
            return $"{minutes}m";
        }

        /// <summary>
        /// Inicia la animación de pulso sutil para el bloque live (opacidad breathe)
        /// </summary>
        private void StartLivePulseAnimation()
        {
            // The guard needs a live rectangle to target, and prevents a second storyboard from
            // stacking on a running one.
            if (_livePulseStoryboard != null || _liveBlockRef == null) return;

            // Each fade takes one second and AutoReverse brings it back, so one full breath lasts
            // two seconds, repeated until stopped.
            var opacityAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.3,
                Duration = TimeSpan.FromMilliseconds(1000),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            _livePulseStoryboard = new Storyboard();
            _livePulseStoryboard.Children.Add(opacityAnimation);
            // The target is the rectangle object itself, not a name, so the storyboard works
            // without a name scope.
            Storyboard.SetTarget(opacityAnimation, _liveBlockRef);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(UIElement.OpacityProperty));
            _livePulseStoryboard.Begin();
        }

        /// <summary>
        /// Detiene la animación de pulso live
        /// </summary>
        private void StopLivePulseAnimation()
        {
            if (_livePulseStoryboard != null)
            {
                // Stop ends the storyboard, and BeginAnimation with null then removes any clock
                // left on the property, so the local Opacity of 1 becomes visible again.
                _livePulseStoryboard.Stop();
                _livePulseStoryboard = null;
                // Opacity is reset only when a storyboard was running; a rectangle that never
                // pulsed already has full opacity.
                if (_liveBlockRef != null)
                {
                    _liveBlockRef.BeginAnimation(UIElement.OpacityProperty, null);
                    _liveBlockRef.Opacity = 1;
                }
            }
        }


        /// <summary>
        /// Inicia la animación de pulso para racha crítica (solo el badge)
        /// </summary>
        private void StartCriticalPulseAnimation()
        {
            // Without this guard, every UpdateStreak with a critical tier would start another
            // storyboard on the badge.
            if (_criticalPulseStoryboard != null) return;

            // This pulse is linear and faster than the live pulse: 800 ms down to 0.4 and back.
            var opacityAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.4,
                Duration = TimeSpan.FromMilliseconds(800),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            _criticalPulseStoryboard = new Storyboard();
            _criticalPulseStoryboard.Children.Add(opacityAnimation);
            // Only the badge pulses, not the whole control.
            Storyboard.SetTarget(opacityAnimation, CategoryBadge);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(OpacityProperty));
            _criticalPulseStoryboard.Begin();
        }

        /// <summary>
        /// Detiene la animación de pulso crítico
        /// </summary>
        private void StopCriticalPulseAnimation()
        {
            if (_criticalPulseStoryboard != null)
            {
                _criticalPulseStoryboard.Stop();
                _criticalPulseStoryboard = null;
                // Clearing the animation before setting Opacity makes the badge show full opacity
                // at once, instead of staying at the value the animation last left.
                CategoryBadge.BeginAnimation(OpacityProperty, null);
                CategoryBadge.Opacity = 1;
            }
        }
    }
}
