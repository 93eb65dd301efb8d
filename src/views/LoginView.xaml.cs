/*
 * Runs the sign-in window: email and password login goes through FirebaseAuthService, and Google
 * sign-in runs CustomGoogleOAuthService and then exchanges its tokens with Firebase. Both
 * successful paths write the ID token, refresh token, email, user id and remember-me flag to
 * SecureStorage, have the auth service reload them, log a login event, and replace this window
 * with MainWindow as the application's main window. Register and recovery buttons hide this window
 * behind an owned child window. All visible text comes from LocalizationService and is reapplied
 * on each LanguageChanged event until OnClosed unsubscribes.
 */
using lannotix.client.windows.services;
using lannotix.client.windows.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Serilog;
using MaterialDesignThemes.Wpf;

namespace lannotix.client.windows.views
{
    public partial class LoginView : Window
    {
        /// <summary>
        /// Expression-bodied, so every access reads the shared FirebaseAuthService.Instance instead
        /// of keeping a reference in a field.
        /// </summary>
        private FirebaseAuthService authService => FirebaseAuthService.Instance;
        /// <summary>
        /// Re-entry guard for GoogleSignIn_Click; click handlers run on the UI thread, so a second
        /// click that arrives while the first is awaiting sees true and returns.
        /// </summary>
        private bool _isGoogleSignInInProgress = false;

        public LoginView()
        {
            InitializeComponent();
            // The checkbox starts from the stored preference, which is the value saved by the last
            // successful login; a Google login always saves true.
            RememberMeCheckBox.IsChecked = SecureStorage.GetRememberMe(); // Load saved preference
            
            // Apply localization and subscribe to language changes
            ApplyLocalization();
            // LanguageChanged is static, so from here on the service holds a reference to this
            // window until OnClosed removes the handler.
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// Applies localization to all UI elements
        /// </summary>
        private void ApplyLocalization()
        {
            // The null checks only skip missing elements. An exception from any lookup is logged
            // and swallowed, so elements after the failing one keep their previous text.
            try
            {
                // Apply localized text to static elements
                if (LoginTitleText != null)
                    LoginTitleText.Text = LocalizationService.GetUIText("Login");
                
                if (LoginButton != null)
                    LoginButton.Content = LocalizationService.GetUIText("Login");
                    
                if (GoogleSignInButton != null)
                    GoogleSignInButton.Content = LocalizationService.GetUIText("SignInWithGoogle");
                
                if (RegisterButton != null)
                    RegisterButton.Content = LocalizationService.GetUIText("Register");
                
                if (ForgotPasswordButton != null)
                    ForgotPasswordButton.Content = LocalizationService.GetUIText("ForgotPassword");
                    
                if (RememberMeCheckBox != null)
                    RememberMeCheckBox.Content = LocalizationService.GetUIText("RememberMe");
                
                // Apply localized hints
                if (EmailTextBox != null)
                    HintAssist.SetHint(EmailTextBox, LocalizationService.GetUIText("Email"));
                
                // Both inputs get their placeholder through MaterialDesign's HintAssist attached
                // property, because neither control has Content to set.
                if (PasswordBox != null)
                    HintAssist.SetHint(PasswordBox, LocalizationService.GetUIText("Password"));
                
                Log.Debug("LoginView localization applied successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to apply localization to LoginView");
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
            // Without this removal the static event would keep the closed window reachable and
            // keep calling ApplyLocalization on it at every language change.
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            base.OnClosed(e);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        private void MinimizeWindow_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailTextBox.Text.Trim();
            // The password is trimmed as well, so a typed " abc " is sent as "abc".
            string password = PasswordBox.Password.Trim();
            bool rememberMe = RememberMeCheckBox.IsChecked ?? false;

            // Whitespace-only input is empty after Trim and is rejected here. The message joins
            // both prompts whichever field is empty.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show(LocalizationService.GetUIText("PleaseEnterEmail") + " " + LocalizationService.GetUIText("PleaseEnterPassword"), 
                               LocalizationService.GetUIText("InputError"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
               // Authenticate with Firebase
               var authResponse = await authService.LoginAsync(email, password);
               // The fresh ID token is used to fetch account details, because verification status
               // has to be known before anything is stored.
               var userInfo = await authService.GetUserInfoAsync(authResponse.IdToken);

               // An unverified account returns before any SecureStorage write, so credentials
               // stored by an earlier login stay as they were.
               if (!userInfo.EmailVerified)
               {
                  MessageBox.Show(LocalizationService.GetUIText("EmailNotVerified"), LocalizationService.GetUIText("EmailNotVerifiedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                  return;
               }

               // Store tokens AND rememberMe preference JUST ONCE
               SecureStorage.StoreRememberMe(rememberMe);
               // These writes come before RefreshTokensFromStorage, so the service reloads the
               // values from this login.
               SecureStorage.StoreToken(authResponse.IdToken);
               SecureStorage.StoreRefreshToken(authResponse.RefreshToken);
               SecureStorage.StoreUserEmail(email);
               SecureStorage.StoreUserId(authResponse.LocalId);

               // Refresh tokens in FirebaseAuthService
               authService.RefreshTokensFromStorage();

               Serilog.Log.Information("User logged in with Remember Me: {RememberMe}", rememberMe);

               // Log login event
               await authService.LogLoginEventAsync(email, authResponse.IdToken);

               // Navigate to main window
               MainWindow mainWindow = new MainWindow();
               // The main window is reassigned before this one closes, so an application that
               // shuts down when its main window closes keeps running.
               Application.Current.MainWindow = mainWindow;
               mainWindow.Show();
               this.Close();
            }
            catch (Exception ex)
            {
                // Catches failures from login, user info, storage and event logging alike. If
                // LogLoginEventAsync throws after the tokens were stored, this window stays open
                // anyway. The exception message is passed through string.Format into the
                // LoginFailed template.
                MessageBox.Show(string.Format(LocalizationService.GetUIText("LoginFailed"), ex.Message), LocalizationService.GetUIText("AuthenticationError"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            // This window is hidden, not closed, and set as Owner, which keeps the register window
            // above it and closes it together with this one.
            RegisterView registerView = new RegisterView();
            registerView.Owner = this;
            registerView.Show();
            this.Hide();
        }

        private void RecoverPassword_Click(object sender, RoutedEventArgs e)
        {
            // Same hand-off as Register_Click. RecoverPasswordView returns by creating a new
            // LoginView rather than showing this hidden one.
            RecoverPasswordView recoverView = new RecoverPasswordView();
            recoverView.Owner = this;
            recoverView.Show();
            this.Hide();
        }

        private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
        {
            // Prevent multiple concurrent Google sign-in attempts
            if (_isGoogleSignInInProgress)
            {
                Log.Warning("Google sign-in already in progress, ignoring additional click");
                return;
            }

            // Set before the first await so that any later click is turned away until finally
            // clears it.
            _isGoogleSignInInProgress = true;
            
            try
            {
                Log.Information("=== STARTING CUSTOM GOOGLE OAUTH AUTHENTICATION ===");

                // Get credentials from configuration service
                string clientId = AppConfig.GetGoogleClientId();
                string clientSecret = AppConfig.GetGoogleClientSecret();
                
                // Either value missing stops the flow here; the early return still passes through
                // finally, so the flag is reset.
                if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
                {
                    MessageBox.Show(LocalizationService.GetUIText("GoogleOAuthConfigMissing"),
                                  LocalizationService.GetUIText("ConfigurationError"), 
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                
                // Request email and profile scopes
                var scopes = new[] { "email", "profile" };
                
                // Use custom OAuth service that properly handles Desktop applications
                using var customOAuth = new CustomGoogleOAuthService(clientId, clientSecret, scopes);
                // The using declaration disposes the OAuth service when the try block exits by any
                // path, including early returns and exceptions.
                var result = await customOAuth.AuthenticateAsync();
                
                if (result.Success)
                {
                    Log.Information("Custom Google OAuth completed successfully for user: {Email}", result.Email);
                    
                    // Success alone is not enough, because the Firebase exchange below needs
                    // Google's ID token.
                    if (string.IsNullOrEmpty(result.IdToken))
                    {
                        MessageBox.Show(LocalizationService.GetUIText("GoogleIdTokenFailed"), 
                                      LocalizationService.GetUIText("AuthenticationError"), 
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Swaps Google's tokens for a Firebase session. A null response, or one
                    // without an ID token, falls to the generic failure dialog.
                    var authResponse = await authService.LoginWithGoogleAsync(result.IdToken, result.AccessToken);
                    
                    if (authResponse != null && !string.IsNullOrEmpty(authResponse.IdToken))
                    {
                        // Store authentication state and mark as signed in via Google
                        // For Google sign-ins, default Remember Me to true for better UX
                        SecureStorage.StoreRememberMe(true);
                        SecureStorage.StoreToken(authResponse.IdToken);
                        SecureStorage.StoreRefreshToken(authResponse.RefreshToken);
                        // The email comes from the Firebase response, since nothing was typed into
                        // the email box for this path.
                        SecureStorage.StoreUserEmail(authResponse.Email);
                        SecureStorage.StoreUserId(authResponse.LocalId);

                        // Refresh tokens in FirebaseAuthService
                        authService.RefreshTokensFromStorage();

                        Log.Information("User signed in with Google using custom OAuth. Remember Me enabled by default.");
                        
                        // Log login event for Google authentication
                        await authService.LogLoginEventAsync(authResponse.Email, authResponse.IdToken);
                        
                        // Navigate to main window
                        var mainWindow = new MainWindow();
                        Application.Current.MainWindow = mainWindow;
                        mainWindow.Show();
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show(LocalizationService.GetUIText("GoogleSignInFailed"), 
                                      LocalizationService.GetUIText("AuthenticationError"), 
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    Log.Warning("Custom Google OAuth failed: {Error}", result.Error);
                    
                    // The error text is sorted by case-insensitive substring, so "Request Timeout"
                    // picks the timeout dialog. A null Error gives null from ?., the == true tests
                    // fail, and the generic dialog shows it as empty text.
                    if (result.Error?.Contains("timeout", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        MessageBox.Show(LocalizationService.GetUIText("GoogleAuthTimeout"), 
                                      LocalizationService.GetUIText("AuthenticationTimeout"), 
                                      MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else if (result.Error?.Contains("cancelled", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        MessageBox.Show(LocalizationService.GetUIText("GoogleSignInCancelled"), 
                                      LocalizationService.GetUIText("AuthenticationCancelled"), 
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(string.Format(LocalizationService.GetUIText("GoogleSignInError"), result.Error), 
                                      LocalizationService.GetUIText("AuthenticationError"), 
                                      MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Custom Google sign-in failed with exception");
                MessageBox.Show(string.Format(LocalizationService.GetUIText("GoogleSignInError"), ex.Message), 
                              LocalizationService.GetUIText("AuthenticationError"), 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit (success, early return or exception), so the Google button
                // works again after a failed attempt.
                _isGoogleSignInInProgress = false;
            }
        }
    }
}
