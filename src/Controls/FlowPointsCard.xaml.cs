/*
 * Shows a points card: a ring sized by a total score, a day-over-day delta badge, and rows for the
 * flow ratio and three bonuses. Data arrives from UserDocumentService through Initialize and the
 * FlowRatioChanged event. Each update goes through UpdateUI, which sets the fields that the ring,
 * badge, rows and detail dialog read. The stats repository only supplies the app list passed to
 * the detail dialog. Handlers are detached before they are attached, so repeated Initialize,
 * SetAppStatsRepository or Loaded calls never stack duplicate subscriptions.
 */
using lannotix.client.windows.Helpers;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;
using Serilog;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace lannotix.client.windows.Controls;

public partial class FlowPointsCard : UserControl
{
    private UserDocumentService _userDocService;
    private AppStatsRepository _appStatsRepo;
    /// <summary>
    /// Latest app list from the stats repository; null until the first update. It is passed as-is
    /// to the detail dialog.
    /// </summary>
    private System.Collections.Generic.List<AppUsageInfo> _lastAppsList;
    /// <summary>
    /// Last data given to UpdateUI, possibly null. It gates the detail dialog and is reused when
    /// the language changes.
    /// </summary>
    private FlowRatioData _currentData;
    /// <summary>
    /// Ring fill fraction from the previous update, in the range 0 to 1; it becomes the starting
    /// value for the next ring update.
    /// </summary>
    private double _currentProgress;
    private const double RingRadius = 46.5;
    private const double RingCenterX = 50;
    private const double RingCenterY = 50;
    /// <summary>
    /// Equals the maximum of the four parts shown in the rows: 100 for the flow ratio plus 10, 5
    /// and 10 for the bonuses.
    /// </summary>
    private const double MaxPoints = 125;

    public FlowPointsCard()
    {
        InitializeComponent();
        ApplyLocalization();
        Loaded += FlowPointsCard_Loaded;
        Unloaded += FlowPointsCard_Unloaded;
    }

    public void Initialize(UserDocumentService service)
    {
        _userDocService = service;
        service.FlowRatioChanged -= OnFlowRatioChanged;
        service.FlowRatioChanged += OnFlowRatioChanged;

        // Reads the cached value so the card can fill in right away instead of waiting for the
        // next change event.
        var last = service.GetLastFlowRatio();
        if (last != null) UpdateUI(last);
    }

    public void SetAppStatsRepository(AppStatsRepository repo)
    {
        _appStatsRepo = repo;
        _appStatsRepo.DataUpdated -= OnAppStatsUpdated;
        _appStatsRepo.DataUpdated += OnAppStatsUpdated;
    }

    private void OnAppStatsUpdated(AppStatsDisplayData data)
    {
        _lastAppsList = data?.State?.AllApps;
    }

    private void FlowPointsCard_Loaded(object sender, RoutedEventArgs e)
    {
        LocalizationService.LanguageChanged -= OnLanguageChanged;
        LocalizationService.LanguageChanged += OnLanguageChanged;

        if (_userDocService != null)
        {
            _userDocService.FlowRatioChanged -= OnFlowRatioChanged;
            _userDocService.FlowRatioChanged += OnFlowRatioChanged;
        }

        if (_appStatsRepo != null)
        {
            _appStatsRepo.DataUpdated -= OnAppStatsUpdated;
            _appStatsRepo.DataUpdated += OnAppStatsUpdated;
        }
    }

    private void FlowPointsCard_Unloaded(object sender, RoutedEventArgs e)
    {
        // Unloaded detaches the static language event and the stats handler. Loaded re-attaches
        // the language, flow-ratio and stats handlers.
        LocalizationService.LanguageChanged -= OnLanguageChanged;
        if (_appStatsRepo != null)
            _appStatsRepo.DataUpdated -= OnAppStatsUpdated;
    }

    private void OnFlowRatioChanged(FlowRatioData data)
    {
        Log.Information("FlowPointsCard: OnFlowRatioChanged — value={Value}, total={Total}, sf={SF}, dw={DW}ms", data?.Value ?? -1, data?.Points.Total ?? -1, data?.Points.ScreenFreeBonus ?? -1, data?.Breakdown.DeepworkMs ?? -1);
        // The event may be raised off the UI thread; Invoke runs UpdateUI synchronously on the
        // dispatcher before the handler returns.
        System.Windows.Application.Current?.Dispatcher.Invoke(() => UpdateUI(data));
    }

    private void OnLanguageChanged(object sender, LanguageChangedEventArgs args)
    {
        try
        {
            // BeginInvoke queues the relabeling on this control's dispatcher without blocking
            // whoever raised the static event.
            Dispatcher.BeginInvoke(new System.Action(() => ApplyLocalization()));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "FlowPointsCard: Error updating on language change");
        }
    }

    private void UpdateUI(FlowRatioData data)
    {
        _currentData = data;
        if (data == null)
        {
            WaitingOverlay.Visibility = Visibility.Visible;
            ReadyPanel.Visibility = Visibility.Collapsed;
            return;
        }

        WaitingOverlay.Visibility = Visibility.Collapsed;
        ReadyPanel.Visibility = Visibility.Visible;

        // Clamps the ratio to 0–100 before rounding, so 104.6 becomes 100 and -2 becomes 0.
        var flowRatioPct = System.Math.Round(System.Math.Min(System.Math.Max(data.Value, 0), 100));
        // Each part is rounded separately, so the ring total matches the sum of the row values.
        // For example, a value of 82.4 with bonuses 10, 5 and 0 gives 97.
        var total = flowRatioPct + System.Math.Round(data.Points.ScreenFreeBonus) +
                    System.Math.Round(data.Points.CheckinBonus) + System.Math.Round(data.Points.SelfevalBonus);
        UpdateRing(total);
        UpdateDelta(data.Delta);
        UpdateRows(data, flowRatioPct);
    }

    private void UpdateRing(double total)
    {
        // Clamps to 0–125; a total of 97 gives progress 97 / 125 = 0.776.
        total = System.Math.Max(0, System.Math.Min(total, MaxPoints));
        var newProgress = total / MaxPoints;
        var colorHex = GetPointsColor(total);
        var color = (Color)ColorConverter.ConvertFromString(colorHex);

        TotalPointsText.Text = ((int)System.Math.Round(total)).ToString();
        RingArc.Stroke = BrushCache.Get(color);

        AnimateRingArc(_currentProgress, newProgress, color);
        _currentProgress = newProgress;
    }

    private void AnimateRingArc(double fromProgress, double toProgress, Color strokeColor)
    {
        var duration = TimeSpan.FromMilliseconds(400);
        var animation = new DoubleAnimation
        {
            From = fromProgress,
            To = toProgress,
            Duration = duration,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
        };

        var helper = new AnimationHelper();
        animation.Completed += (s, e) =>
        {
            RingArc.Data = BuildRingArcGeometry(toProgress);
        };

        // The arc is drawn at the target progress right away.
        RingArc.Data = BuildRingArcGeometry(toProgress);
    }

    private static PathGeometry BuildRingArcGeometry(double progress)
    {
        // Zero or negative progress yields an empty geometry, so no arc is shown.
        if (progress <= 0)
            return new PathGeometry();

        // A full 360° arc would end on its own start point, and WPF draws nothing for an arc
        // segment with identical endpoints. Capping just below 1 keeps a nearly closed ring.
        progress = System.Math.Min(progress, 0.9999);
        var angle = progress * 360;
        var radians = angle * System.Math.PI / 180;
        var cx = RingCenterX;
        var cy = RingCenterY;
        var r = RingRadius;

        // The arc starts at the top of the circle, at (50, 3.5), and sweeps clockwise. Sine gives
        // x and negative cosine gives y in screen coordinates. At progress 0.5 the end is (50,
        // 96.5).
        var startX = cx;
        var startY = cy - r;

        var endX = cx + r * System.Math.Sin(radians);
        var endY = cy - r * System.Math.Cos(radians);

        // Beyond 180° the longer of the two possible arcs is needed. At 0.776 the angle is about
        // 279°, so the large arc is set.
        var isLargeArc = angle > 180;

        var figure = new PathFigure { StartPoint = new Point(startX, startY), IsClosed = false, IsFilled = false };
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(endX, endY),
            Size = new Size(r, r),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = isLargeArc
        });

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        // Freezing makes the geometry read-only.
        geometry.Freeze();
        return geometry;
    }

    private static string GetPointsColor(double total)
    {
        // Bands checked from the top: above 100, 75–100, 50–75, 25–50, below 25. A total of
        // exactly 100 falls in the 75 band.
        return total > 100 ? "#DAA520" :
               total >= 75 ? "#6A4C93" :
               total >= 50 ? "#1982C4" :
               total >= 25 ? "#9D7C24" :
               "#FF595E";
    }

    private void UpdateDelta(double? delta)
    {
        // Deltas under 0.05 in magnitude count as no change and hide the badge.
        if (!delta.HasValue || System.Math.Abs(delta.Value) < 0.05)
        {
            DeltaBadge.Visibility = Visibility.Collapsed;
            return;
        }

        var displayDelta = delta.Value;
        // Values beyond ±100 are divided by ten, so 250 displays as 25.
        if (System.Math.Abs(displayDelta) > 100) displayDelta /= 10.0;

        DeltaBadge.Visibility = Visibility.Visible;
        var suffix = LocalizationService.GetUIText("VsYesterday");
        // The sign is shown by the arrow, so the number is the rounded magnitude; -3.6 becomes "▼
        // 4".
        var displayValue = (int)System.Math.Round(System.Math.Abs(displayDelta));

        if (displayDelta > 0)
        {
            DeltaBadge.Background = BrushCache.Get("#4CAF50");
            DeltaText.Text = $"▲ {displayValue} {suffix}";
            DeltaText.Foreground = System.Windows.Media.Brushes.White;
        }
        else
        {
            DeltaBadge.Background = BrushCache.Get("#FF5252");
            DeltaText.Text = $"▼ {displayValue} {suffix}";
            DeltaText.Foreground = System.Windows.Media.Brushes.White;
        }
    }

    private void UpdateRows(FlowRatioData data, double computedFlowRatioPct)
    {
        var flowRatioVal = (int)System.Math.Round(computedFlowRatioPct);
        FlowRatioValue.Text = $"{flowRatioVal} /100";

        var screenFree = (int)System.Math.Round(data.Points.ScreenFreeBonus);
        ScreenFreeValue.Text = $"{screenFree} /10";

        var checkInAwarded = (int)System.Math.Round(data.Points.CheckinBonus);

        // The test uses the rounded value, so a bonus of 0.4 counts as not earned and the pill
        // stays visible.
        if (checkInAwarded > 0)
        {
            // Already earned — show completed, hide pill
            CheckInPill.Visibility = Visibility.Collapsed;
            var completedText = LocalizationService.GetUIText("Completed");
            CheckInValue.Text = $"{checkInAwarded} /5 ✓ {completedText}";
        }
        else
        {
            // Not yet earned — show clickable pill, indicate 0 awarded
            CheckInPill.Visibility = Visibility.Visible;
            CheckInValue.Text = $"0 /5";
        }

        var selfEvalAwarded = (int)System.Math.Round(data.Points.SelfevalBonus);

        // Same rule as the check-in row: a rounded value above zero marks the bonus earned and
        // hides the pill.
        if (selfEvalAwarded > 0)
        {
            SelfAssessmentPill.Visibility = Visibility.Collapsed;
            var completedText = LocalizationService.GetUIText("Completed");
            SelfAssessmentValue.Text = $"{selfEvalAwarded} /10 ✓ {completedText}";
        }
        else
        {
            SelfAssessmentPill.Visibility = Visibility.Visible;
            SelfAssessmentValue.Text = $"0 /10";
        }
    }

    private void FlowRatioRow_MouseEnter(object sender, MouseEventArgs e)
    {
        // Hover brush; MouseLeave restores the resting brush.
        FlowRatioRow.Background = BrushCache.Get("#A0364760");
    }
    private void FlowRatioRow_MouseLeave(object sender, MouseEventArgs e)
    {
        FlowRatioRow.Background = BrushCache.Get("#80232F50");
    }

    private void FlowRatioRow_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // No dialog opens while the waiting overlay is showing.
        if (_currentData == null) return;
        try
        {
            var dialog = new Views.FlowRatioDetailDialog(_currentData, _lastAppsList);
            // Setting the owner to the hosting window keeps the modal dialog tied to it.
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "FlowPointsCard: Error opening Flow Ratio detail");
        }
    }

    /// <summary>
    /// Both pills lead to the same dashboard page.
    /// </summary>
    private void CheckInPill_MouseDown(object sender, MouseButtonEventArgs e) => OpenWebForClaim();
    private void SelfAssessmentPill_MouseDown(object sender, MouseButtonEventArgs e) => OpenWebForClaim();

    /// <summary>
    /// async void, so any exception is caught here; otherwise it would escape to the dispatcher.
    /// </summary>
    private async void OpenWebForClaim()
    {
        try
        {
            var token = await CustomTokenCache.GetValidCustomTokenAsync();
            // With no token the plain dashboard is opened; otherwise the token is passed as a
            // query parameter.
            var url = string.IsNullOrEmpty(token)
                ? "https://web.flowapp.example/dashboard"
                : $"https://web.flowapp.example/dashboard?customToken={token}";
            // UseShellExecute hands the URL to the default browser instead of treating it as an
            // executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "FlowPointsCard: Failed to open web for claim");
            // The fallback opens the dashboard without a token. It runs outside the try, so a
            // failure here is not caught.
            Process.Start(new ProcessStartInfo { FileName = "https://web.flowapp.example/dashboard", UseShellExecute = true });
        }
    }

    private void ApplyLocalization()
    {
        // Also called from the constructor, before any data exists, so these labels never depend
        // on _currentData.
        HeaderLabel.Text = LocalizationService.GetUIText("FlowPoints");
        LiveLabel.Text = LocalizationService.GetUIText("FlowPointsLive");
        WaitingOverlay.Text = LocalizationService.GetUIText("WaitingForData");
        FlowRatioLabel.Text = LocalizationService.GetUIText("FlowRatio");
        ScreenFreeLabel.Text = LocalizationService.GetUIText("ScreenFree");
        CheckInLabel.Text = LocalizationService.GetUIText("CheckIn");
        SelfAssessmentLabel.Text = LocalizationService.GetUIText("SelfAssessment");
        CheckInPillText.Text = LocalizationService.GetUIText("OpenWeb");
        SelfAssessmentPillText.Text = LocalizationService.GetUIText("OpenWeb");
        ExplanationText.Text = LocalizationService.GetUIText("FlowPointsExplanation");

        // Refresh delta badge with localized text (in case data arrived before localization applied)
        if (_currentData != null)
            UpdateDelta(_currentData.Delta);
    }

    /// <summary>
    /// Minimal Animatable subclass. CreateInstanceCore is the one member Freezable requires derived
    /// types to provide.
    /// </summary>
    private class AnimationHelper : Animatable
    {
        protected override Freezable CreateInstanceCore() => new AnimationHelper();
    }
}
