using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using lannotix.client.windows.Helpers;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;

namespace lannotix.client.windows.Views
{
    /// <summary>
    /// Flow ratio details: the time breakdown, the points rows (as FlowPointsCard counts them) and the apps list.
    /// </summary>
    public partial class FlowRatioDetailDialog : Window
    {
        public FlowRatioDetailDialog(FlowRatioData data, List<AppUsageInfo> apps)
        {
            InitializeComponent();
            // The chained assignment gives the window title and the title text the same string.
            Title = TitleText.Text = LocalizationService.GetUIText("FlowRatio");
            BreakdownHeader.Text = T("Time breakdown", "Distribución del tiempo", "Distribuição do tempo");
            PointsHeader.Text = T("Points", "Puntos", "Pontos");
            AppsHeader.Text = T("Apps", "Apps", "Apps");
            CloseButton.Content = T("Close", "Cerrar", "Fechar");

            var b = data.Breakdown;
            // The sum of the four times is the base for each row's percentage. After rounding, the
            // rows need not add up to 100%.
            long totalMs = b.DeepworkMs + b.ShallowworkMs + b.ScreensinkMs + b.DispersedmodeMs;
            AddTimeRow(T("Deep work", "Trabajo profundo", "Trabalho profundo"), b.DeepworkMs, totalMs);
            AddTimeRow(T("Shallow work", "Trabajo superficial", "Trabalho superficial"), b.ShallowworkMs, totalMs);
            AddTimeRow(T("Screen sink", "Pantalla absorbente", "Tela absorvente"), b.ScreensinkMs, totalMs);
            AddTimeRow(T("Dispersed time", "Tiempo disperso", "Tempo disperso"), b.DispersedmodeMs, totalMs);

            var p = data.Points;
            // The flow ratio is clamped to 0-100 and rounded. Each bonus is rounded before
            // summing, so the total matches the rows shown. Example: 72.6, 9.4, 5 and 2.4 give 73
            // + 9 + 5 + 2 = 89.
            double flowRatio = Math.Round(Math.Clamp(data.Value, 0, 100));
            // Math.Round rounds halves to even, so a bonus of 2.5 shows as 2 and counts as 2.
            double total = flowRatio + Math.Round(p.ScreenFreeBonus) + Math.Round(p.CheckinBonus) + Math.Round(p.SelfevalBonus);
            AddRow(PointsPanel, LocalizationService.GetUIText("FlowRatio"), $"{flowRatio} /100", Brushes.White);
            AddRow(PointsPanel, LocalizationService.GetUIText("ScreenFree"), $"{Math.Round(p.ScreenFreeBonus)} /10", Brushes.White);
            AddRow(PointsPanel, LocalizationService.GetUIText("CheckIn"), $"{Math.Round(p.CheckinBonus)} /5", Brushes.White);
            AddRow(PointsPanel, LocalizationService.GetUIText("SelfAssessment"), $"{Math.Round(p.SelfevalBonus)} /10", Brushes.White);
            // 125 is the sum of the row maxima: 100 + 10 + 5 + 10.
            AddRow(PointsPanel, T("Total", "Total", "Total"), $"{total} /125", Brushes.White);

            // With no apps, only a grey placeholder row is added, and the constructor ends here.
            if (apps == null || apps.Count == 0)
            {
                AddRow(AppsPanel, T("No app data yet", "Aún no hay datos de apps", "Ainda sem dados de apps"), "", Brushes.Gray);
                return;
            }
            foreach (var app in apps)
            {
                // Neutral, and any other impact, keeps a white label.
                var color = app.CurrentImpactType switch
                {
                    ImpactType.Positive => "#4CAF50",
                    ImpactType.Negative => "#FF5252",
                    _ => "#FFFFFF"
                };
                AddRow(AppsPanel, app.AppName, app.FormattedUsageTime, BrushCache.Get(color));
            }
        }

        private static string T(string en, string es, string pt) => LocalizationService.GetLocalizedText(en, es, pt);

        private void AddTimeRow(string label, long ms, long totalMs)
        {
            // No percentage is shown when all four times are zero, which avoids dividing by zero.
            // Example: 30 of 120 minutes shows "(25%)".
            var share = totalMs > 0 ? $" ({Math.Round(100.0 * ms / totalMs)}%)" : "";
            // AppUsageInfo is used only to format the duration the same way as the app rows.
            AddRow(BreakdownPanel, label, new AppUsageInfo { UsageTimeMs = ms }.FormattedUsageTime + share, Brushes.White);
        }

        private static void AddRow(Panel panel, string label, string value, Brush labelBrush)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var valueText = new TextBlock { Text = value, Foreground = Brushes.White };
            // The value is docked right and added first, so the label, added last, fills the
            // remaining width and trims with an ellipsis.
            DockPanel.SetDock(valueText, Dock.Right);
            row.Children.Add(valueText);
            row.Children.Add(new TextBlock { Text = label, Foreground = labelBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            panel.Children.Add(row);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
