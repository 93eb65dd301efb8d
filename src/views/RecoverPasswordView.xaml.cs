/*
 * Sends a Firebase password reset email to the typed address and goes back to a new LoginView, set
 * as the application's main window, either after a successful send or from the back button.
 * Localization follows the same pattern as the login window: it is applied in the constructor,
 * reapplied on LanguageChanged, and the handler is removed in OnClosed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using lannotix.client.windows.services;
using lannotix.client.windows.Services;
using Serilog;
using MaterialDesignThemes.Wpf;

namespace lannotix.client.windows.views
{
    public partial class RecoverPasswordView : Window
    {
        private FirebaseAuthService authService => FirebaseAuthService.Instance;

        public RecoverPasswordView()
        {
            InitializeComponent();
            
            // Apply localization and subscribe to language changes
            ApplyLocalization();
            // The static event holds this window until OnClosed detaches the handler.
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Applies localization to all UI elements
        /// </summary>
        private void ApplyLocalization()
        {
            try
            {
                // Apply localized text to static elements
                if (RecoverPasswordTitleText != null)
                    RecoverPasswordTitleText.Text = LocalizationService.GetUIText("RecoverPassword");
                
                if (SendRecoveryEmailButton != null)
                    SendRecoveryEmailButton.Content = LocalizationService.GetUIText("SendRecoveryEmail");
                
                if (BackToLoginButton != null)
                    BackToLoginButton.Content = LocalizationService.GetUIText("BackToLogin");
                    
                // Apply localized hints
                if (EmailTextBox != null)
                    HintAssist.SetHint(EmailTextBox, LocalizationService.GetUIText("Email"));
                
                Log.Debug("RecoverPasswordView localization applied successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to apply localization to RecoverPasswordView");
            }
        }
        
        /// <summary>
        /// Handles language change events
        /// </summary>
        private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
        {
            ApplyLocalization();
        }
        
        /// <summary>
        /// Cleanup when window is closed
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Detaching keeps the closed window from staying reachable through the static event
            // and being relocalized.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            base.OnClosed(e);
        }

        private async void SendRecoveryEmail_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailTextBox.Text.Trim();
            // Whitespace-only input trims to empty and is rejected before any network call.
            if (string.IsNullOrEmpty(email))
            {
                MessageBox.Show(LocalizationService.GetUIText("PleaseEnterEmail"), LocalizationService.GetUIText("InputError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The success dialog and the return to login only run if this call completes
                // without throwing.
                await authService.SendPasswordResetEmailAsync(email);
                MessageBox.Show(LocalizationService.GetUIText("PasswordRecoveryEmailSent"), LocalizationService.GetUIText("Success"), MessageBoxButton.OK, MessageBoxImage.Information);

                // Return to login
                LoginView loginView = new LoginView();
                // The new login window becomes the main window before this one closes, as
                // LoginView does when it hands off to MainWindow.
                Application.Current.MainWindow = loginView;
                loginView.Show();
                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception from the reset request keeps this window open, with the exception
                // message passed through string.Format into the PasswordRecoveryFailed template.
                MessageBox.Show(string.Format(LocalizationService.GetUIText("PasswordRecoveryFailed"), ex.Message), LocalizationService.GetUIText("AuthenticationError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        private void MinimizeWindow_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // The login window is only hidden behind this one, so the ✕ ends the app as the login window's ✕ does.
            Application.Current.Shutdown();
        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            // A fresh LoginView is built, so its constructor reloads the remember-me setting and
            // reapplies localization.
            LoginView loginView = new LoginView();
            Application.Current.MainWindow = loginView;
            loginView.Show();
            this.Close();
        }
    }
}
