/*
 * A WPF window where a user creates an account, either with email and password or through a Google
 * OAuth sign-in, and then saves the returned tokens and identity through SecureStorage. UI text
 * comes from LocalizationService when the window is built and again whenever the static
 * LanguageChanged event fires; OnClosed detaches that handler. Email registration registers,
 * requests a verification email, stores the tokens and returns to the owner window. Google
 * registration authenticates, exchanges the Google tokens with the auth service, stores them with
 * remember-me set, and opens MainWindow. Failures are reported in localized message boxes rather
 * than rethrown.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using lannotix.client.windows.services;
using lannotix.client.windows.Services;

namespace lannotix.client.windows.views
{
    public partial class RegisterView : Window
    {
        /// <summary>
        /// Expression-bodied, so every use reads the shared singleton's Instance at that moment
        /// rather than a reference captured at construction.
        /// </summary>
        private FirebaseAuthService authService => FirebaseAuthService.Instance;

        public RegisterView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the named elements. It runs before
            // the subscription, so the initial text is set even if the language never changes.
            ApplyLocalization();

            // Subscribe to language change events
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        private void ApplyLocalization()
        {
            // Each element is null-checked, so a missing one skips only its own assignment. Any
            // exception from a lookup is logged and swallowed, which leaves the XAML default text
            // in place.
            try
            {
                // Update UI text elements
                if (RegisterTitleText != null)
                    RegisterTitleText.Text = LocalizationService.GetUIText("Register");
                // The same "Register" key supplies both the title and the button caption.
                if (RegisterButton != null)
                    RegisterButton.Content = LocalizationService.GetUIText("Register");
                if (RegisterWithGoogleButton != null)
                    RegisterWithGoogleButton.Content = LocalizationService.GetUIText("RegisterWithGoogle");
                if (BackToLoginButton != null)
                    BackToLoginButton.Content = LocalizationService.GetUIText("BackToLogin");

                // Update placeholder texts
                if (EmailTextBox != null)
                    MaterialDesignThemes.Wpf.HintAssist.SetHint(EmailTextBox, LocalizationService.GetUIText("Email"));
                // PasswordBox hints go through HintAssist because a PasswordBox shows no text of
                // its own to serve as a placeholder.
                if (PasswordBox != null)
                    MaterialDesignThemes.Wpf.HintAssist.SetHint(PasswordBox, LocalizationService.GetUIText("Password"));
                if (ConfirmPasswordBox != null)
                    MaterialDesignThemes.Wpf.HintAssist.SetHint(ConfirmPasswordBox, LocalizationService.GetUIText("ConfirmPassword"));

                Serilog.Log.Debug("RegisterView localization applied successfully");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to apply localization to RegisterView");
            }
        }

        private void OnLanguageChanged(object? sender, LanguageChangedEventArgs e)
        {
            // Re-apply localization when language changes
            ApplyLocalization();
        }

        /// <summary>
        /// LanguageChanged is static, so without this removal the event would keep a reference to
        /// the closed window and keep calling ApplyLocalization on it.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribe from events to prevent memory leaks
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            base.OnClosed(e);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is not down, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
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

        /// <summary>
        /// Input checks run in order: emptiness, then match, then the network calls. Each failing
        /// check returns before anything is sent.
        /// </summary>
        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailTextBox.Text.Trim();
            // Passwords are trimmed, so " abc " is registered as "abc", and the comparison below
            // also runs on trimmed values.
            string password = PasswordBox.Password.Trim();
            string confirmPassword = ConfirmPasswordBox.Password.Trim();

            // If either field is empty, both prompts are shown, joined by a space, whichever one
            // is missing. An empty confirmation is not checked here; with a non-empty password it
            // fails the match test instead.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show(LocalizationService.GetUIText("PleaseEnterEmail") + " " + LocalizationService.GetUIText("PleaseEnterPassword"), LocalizationService.GetUIText("InputError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (password != confirmPassword)
            {
                MessageBox.Show(LocalizationService.GetUIText("PasswordsDoNotMatch"), LocalizationService.GetUIText("InputError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The verification email is requested with the new account's ID token, so it can
                // only follow a successful registration. An exception from either call skips all
                // storing below.
                var response = await authService.RegisterAsync(email, password);
                await authService.SendEmailVerificationAsync(response.IdToken);
                SecureStorage.StoreToken(response.IdToken);
                SecureStorage.StoreRefreshToken(response.RefreshToken);
                SecureStorage.StoreUserEmail(email);
                SecureStorage.StoreUserId(response.LocalId);
                MessageBox.Show(LocalizationService.GetUIText("RegistrationSuccessful"), LocalizationService.GetUIText("Success"), MessageBoxButton.OK, MessageBoxImage.Information);
                // After closing, control returns to the owner window. If the window was opened
                // without an owner, nothing else is shown.
                this.Close();
                if (this.Owner != null)
                {
                    this.Owner.Show();
                }
            }
            catch (Exception ex)
            {
                // string.Format fills the localized template with the exception's message.
                MessageBox.Show(string.Format(LocalizationService.GetUIText("RegistrationFailed"), ex.Message), LocalizationService.GetUIText("AuthenticationError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same close-then-show-owner sequence as a successful email registration.
            this.Close();
            if (this.Owner != null)
            {
                this.Owner.Show();
            }
        }

        private async void RegisterWithGoogle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Serilog.Log.Information("=== STARTING CUSTOM GOOGLE OAUTH REGISTRATION ===");

                // Get OAuth credentials from configuration
                string clientId = AppConfig.GetGoogleClientId();
                string clientSecret = AppConfig.GetGoogleClientSecret();

                // Both the client ID and the secret are required; if either is empty, the handler
                // stops before any OAuth work starts.
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                {
                    MessageBox.Show(
                        LocalizationService.GetUIText("GoogleOAuthConfigMissing"),
                        LocalizationService.GetUIText("ConfigurationError"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Create and use our custom Google OAuth service
                var scopes = new[] { "email", "profile" };
                // "using var" disposes the OAuth service when the handler exits on any path,
                // including the early returns and the catch.
                using var customOAuth = new CustomGoogleOAuthService(clientId, clientSecret, scopes);
                var googleResult = await customOAuth.AuthenticateAsync();

                if (googleResult.Success)
                {
                    Serilog.Log.Information("Custom Google OAuth for registration completed successfully for user: {Email}", googleResult.Email);

                    // Validate that we have the required ID token for Firebase
                    if (string.IsNullOrEmpty(googleResult.IdToken))
                    {
                        MessageBox.Show(
                            LocalizationService.GetUIText("GoogleIdTokenFailed"),
                            LocalizationService.GetUIText("AuthenticationError"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // Send Google credentials to Firebase
                    var firebaseResponse = await authService.LoginWithGoogleAsync(googleResult.IdToken, googleResult.AccessToken);

                    // A null response or an empty ID token counts as failure and leads to the
                    // generic message below.
                    if (firebaseResponse != null && !string.IsNullOrEmpty(firebaseResponse.IdToken))
                    {
                        // Store tokens securely and set remember me to true for Google login
                        SecureStorage.StoreRememberMe(true);
                        SecureStorage.StoreToken(firebaseResponse.IdToken);
                        SecureStorage.StoreRefreshToken(firebaseResponse.RefreshToken);
                        SecureStorage.StoreUserEmail(firebaseResponse.Email);
                        SecureStorage.StoreUserId(firebaseResponse.LocalId);
                        // Runs after every Store call, so any read it makes from storage sees the
                        // values just written.
                        authService.RefreshTokensFromStorage();

                        // Log the registration/login event
                        await authService.LogLoginEventAsync(firebaseResponse.Email, firebaseResponse.IdToken);

                        Serilog.Log.Information("User registered with Google using custom OAuth successfully.");

                        // Open the main application window
                        var mainWindow = new MainWindow();
                        // The new window becomes the application's MainWindow before it is shown
                        // and before this window closes.
                        App.Current.MainWindow = mainWindow;
                        mainWindow.Show();
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show(
                            LocalizationService.GetUIText("GoogleRegistrationFailed"),
                            LocalizationService.GetUIText("RegistrationError"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
                else
                {
                    Serilog.Log.Warning("Custom Google OAuth for registration failed: {Error}", googleResult.Error);

                    // Handle specific error types
                    if (googleResult.Error?.Contains("timeout", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        MessageBox.Show(
                            LocalizationService.GetUIText("GoogleAuthTimeout"),
                            LocalizationService.GetUIText("AuthenticationTimeout"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else if (googleResult.Error?.Contains("cancelled", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        MessageBox.Show(
                            LocalizationService.GetUIText("GoogleRegistrationCancelled"),
                            LocalizationService.GetUIText("RegistrationCancelled"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        // Error may be null here, in which case string.Format inserts an empty
                        // string.
                        MessageBox.Show(
                            string.Format(LocalizationService.GetUIText("GoogleRegistrationError"), googleResult.Error),
                            LocalizationService.GetUIText("RegistrationError"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches exceptions from any step above: configuration lookup, OAuth, the
                // Firebase exchange, storage, or creating the main window.
                Serilog.Log.Error(ex, "Custom Google registration failed with exception");
                MessageBox.Show(
                    string.Format(LocalizationService.GetUIText("GoogleRegistrationError"), ex.Message),
                    LocalizationService.GetUIText("RegistrationError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
