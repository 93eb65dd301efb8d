using System;
using System.Windows;
using System.Windows.Input;
using Serilog;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;

namespace lannotix.client.windows.Views
{
    /// <summary>
    /// The settings window: the user picks the app's language and saves it through UserSettingsService,
    /// which re-localizes every open window through LocalizationService.LanguageChanged.
    /// </summary>
    public partial class SettingsView : Window
    {
        public SettingsView()
        {
            InitializeComponent();
            // The combo box items must be in AppLanguage's numeric order, because the index is
            // cast both ways.
            LanguageComboBox.SelectedIndex = (int)UserSettingsService.CurrentSettings.Language;
            ApplyLocalization();
            // This is a static event. It is removed in OnClosed; otherwise the closed window would
            // stay referenced and keep being re-localized.
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        private void ApplyLocalization()
        {
            // Failures are logged rather than thrown, so a missing text cannot break opening the
            // window or a language switch.
            try
            {
                Title = LocalizationService.GetUIText("Settings");
                SettingsTitleText.Text = Title;
                LanguageLabel.Text = LocalizationService.GetUIText("Language");
                SaveButton.Content = LocalizationService.GetUIText("SaveChanges");
                CancelButton.Content = LocalizationService.GetUIText("Cancel");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to apply localization to SettingsView");
            }
        }

        private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
        {
            ApplyLocalization();
        }

        protected override void OnClosed(EventArgs e)
        {
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            base.OnClosed(e);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A clone is edited so the current settings change only through UpdateSettings.
            var settings = UserSettingsService.CurrentSettings.Clone();
            settings.Language = (AppLanguage)LanguageComboBox.SelectedIndex;
            UserSettingsService.UpdateSettings(settings);
            Log.Information("Settings saved, language: {Language}", settings.Language);
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
