#nullable enable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Serilog;

namespace lannotix.client.windows.Controls;

/// <summary>
/// Control de estado de sincronización con alerta si sync atrasado.
/// Razón: Muestra visualmente "Última sync hace X minutos" con indicador naranja
/// si lleva más de 15 minutos sin sincronizar (rojo si hubo error), y permite sync manual.
/// </summary>
public partial class SyncStatusCard : UserControl
{
    /// <summary>Evento disparado cuando el usuario pide sync manual</summary>
    public event EventHandler? ManualSyncRequested;

    /// <summary>
    /// MinValue means never synced, so the elapsed time is huge and the card shows as delayed until
    /// the first update.
    /// </summary>
    private DateTime _lastSyncUtc = DateTime.MinValue;
    private string? _errorMessage;

    public SyncStatusCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Actualiza el estado de sincronización mostrado
    /// </summary>
    public void UpdateSyncStatus(DateTime lastSyncUtc, string? errorMessage = null)
    {
        _lastSyncUtc = lastSyncUtc;
        _errorMessage = errorMessage;
        RefreshDisplay();
    }

    /// <summary>
    /// Refresca el display del indicador de sync basado en la última sincronización
    /// </summary>
    public void RefreshDisplay()
    {
        try
        {
            var timeSinceSync = DateTime.UtcNow - _lastSyncUtc;
            var relativeTime = Helpers.DateTimeHelper.ToRelativeTimeString(_lastSyncUtc);

            // An error takes priority over the delay check, so a failed sync shows red even if the
            // last success was recent.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                StatusIconBrush.Color = (Color)ColorConverter.ConvertFromString("#FF5252");
                StatusIcon.Kind = PackIconKind.AlertCircleOutline;
                StatusTitle.Text = "Sync Error";
                StatusDescription.Text = $"{_errorMessage} · {relativeTime}";
                Visibility = Visibility.Visible;
            }
            else if (timeSinceSync.TotalMinutes > 15)
            {
                StatusIconBrush.Color = (Color)ColorConverter.ConvertFromString("#FF9800");
                StatusIcon.Kind = PackIconKind.ClockAlertOutline;
                StatusTitle.Text = "Sync Delayed";
                StatusDescription.Text = $"Last sync: {relativeTime}";
                Visibility = Visibility.Visible;
            }
            else
            {
                // The whole card collapses when sync is current, so the manual Sync button is only
                // reachable while a warning shows.
                Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // Display failures are logged and swallowed, leaving the previous visuals in place.
            Log.Warning(ex, "Failed to refresh SyncStatusCard display");
        }
    }

    private void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        // The card only raises the event; the subscriber performs the actual sync.
        ManualSyncRequested?.Invoke(this, EventArgs.Empty);
    }
}
