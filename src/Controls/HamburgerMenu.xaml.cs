using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Serilog;
using lannotix.client.windows.Services;
using lannotix.client.windows.Views;

namespace lannotix.client.windows.Controls
{
    /// <summary>
    /// Navigation drawer control for the main window
    /// Provides a left-side hamburger menu with Help, Settings, About, and Logout options
    /// </summary>
    public partial class HamburgerMenu : UserControl
    {
        /// <summary>
        /// Event raised when logout is requested
        /// </summary>
        public event EventHandler LogoutRequested;

        /// <summary>
        /// Initializes a new instance of the HamburgerMenu control
        /// </summary>
        public HamburgerMenu()
        {
            // InitializeComponent must run first, since every step below reads or writes named
            // elements from the XAML.
            InitializeComponent();
            // Starts the async name lookup without awaiting it; the label shows "Loading..." until
            // one of the sources answers.
            LoadUserDisplayName();
            LoadVersionInfo();

            // Set custom positioning callback to calculate popup placement
            // relative to the hamburger button's actual screen position at render time
            DrawerPopup.CustomPopupPlacementCallback = DrawerPlacementCallback;

            // Apply initial localization
            ApplyLocalization();

            // Subscribe to language change events
            this.Loaded += HamburgerMenu_Loaded;
            // Loaded and Unloaded can each fire more than once as the control enters and leaves
            // the visual tree, so the language subscription is tied to them rather than to the
            // constructor.
            this.Unloaded += HamburgerMenu_Unloaded;
        }

        /// <summary>
        /// Custom placement callback that positions the popup drawer relative to the
        /// hamburger button's actual screen coordinates. This ensures correct placement
        /// regardless of FlowDirection since we use TranslatePoint
        /// to get the absolute position rather than relying on PlacementTarget.
        /// </summary>
        private CustomPopupPlacement[] DrawerPlacementCallback(
            Size popupSize, Size targetSize, Point offset)
        {
            // Find the Window hosting this control
            Window window = Window.GetWindow(this);
            // GetWindow returns null while the control is not yet hosted in a window; the fallback
            // below then leaves the popup at the button's own origin.
            if (window != null)
            {
                // Calculate the hamburger button's position relative to the window's content area
                Point buttonPosition = HamburgerButton.TranslatePoint(new Point(0, 0), window);

                // Position the popup by subtracting the button position from the desired top-left
                // This places the popup at (0, 0) relative to the window
                CustomPopupPlacement placement = new CustomPopupPlacement(
                    new Point(-buttonPosition.X, -buttonPosition.Y), // Use negative offset to move it to origin
                    PopupPrimaryAxis.None);

                // Offsets are relative to the placement target, so negating the button's position
                // moves the popup to the window's top-left. For example, a button at (12, 8) gives
                // an offset of (-12, -8), which lands at (0, 0).
                return new[] { placement };
            }

            // Fallback: position at current content position
            return new[] { new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.None) };
        }

        /// <summary>
        /// The drawer is a popup, so the dimmed backdrop Border covers only the popup's own area.
        /// StaysOpen="False" also closes it on clicks outside.
        /// </summary>
        private void HamburgerMenu_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribe to language changes when control is loaded
            LocalizationService.LanguageChanged -= OnLanguageChanged;
            // Removing before adding keeps exactly one handler when Loaded fires again. Without
            // it, each reload would add another handler to the static event.
            LocalizationService.LanguageChanged += OnLanguageChanged;
        }

        /// <summary>
        /// LanguageChanged is static, so without this the event would keep the control alive and
        /// keep updating it after it leaves the tree.
        /// </summary>
        private void HamburgerMenu_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe from language changes when control is unloaded
            LocalizationService.LanguageChanged -= OnLanguageChanged;
        }

        // Counts the name lookups, so one that a later lookup overtook leaves the label alone.
        private int _nameLookup;

        /// <summary>
        /// Loads and displays the user's display name from Firestore
        /// </summary>
        private async void LoadUserDisplayName()
        {
            int lookup = ++_nameLookup;
            // This method is async void and nothing awaits it, so this outer catch is the last
            // place its exceptions are handled.
            try
            {
                // Retrieve actual display name from Firestore
                UserDisplayNameText.Text = "Loading...";

                // Sources are tried in order: the Firestore profile, the stored email, the email
                // from Firebase Auth, and finally the fixed "User". Each one returns as soon as it
                // yields a name.
                try
                {
                    string displayName = await FirestoreUserService.GetCurrentUserDisplayNameAsync();
                    if (lookup != _nameLookup) return;

                    // A null or empty Firestore name counts as missing and moves on to the email
                    // fallbacks.
                    if (!string.IsNullOrEmpty(displayName))
                    {
                        UserDisplayNameText.Text = displayName;
                        Log.Information("Loaded user display name from Firestore: {DisplayName}", displayName);
                        return;
                    }
                    else
                    {
                        Log.Information("No display name found in Firestore, falling back to email-based name");
                    }
                }
                catch (Exception firestoreEx)
                {
                    Log.Warning(firestoreEx, "Failed to retrieve display name from Firestore, falling back to email-based name");
                }
                if (lookup != _nameLookup) return;

                // Fallback 1: Try to get user email from SecureStorage and extract name from email
                string userEmail = SecureStorage.RetrieveUserEmail();

                // The name is the part before the first "@" with its first letter upper-cased, so
                // "sam.k@host" shows as "Sam.k". An email with no "@" is used whole.
                if (!string.IsNullOrEmpty(userEmail))
                {
                    // Extract name from email (before @ symbol) and format it
                    string userName = userEmail.Contains("@")
                        ? userEmail.Substring(0, userEmail.IndexOf("@"))
                        : userEmail;

                    // Capitalize first letter
                    if (!string.IsNullOrEmpty(userName))
                    {
                        userName = char.ToUpper(userName[0]) + userName.Substring(1);
                    }

                    UserDisplayNameText.Text = userName;
                    Log.Information("Loaded user display name from stored email: {DisplayName}", userName);
                    return;
                }

                // Fallback 2: Try to get user info from Firebase Authentication
                try
                {
                    var firebaseAuth = services.FirebaseAuthService.Instance;
                    string idToken = firebaseAuth.CurrentIdToken;

                    // Without a current ID token the Firebase Auth lookup is skipped and the
                    // generic name is used.
                    if (!string.IsNullOrEmpty(idToken))
                    {
                        var userInfo = await firebaseAuth.GetUserInfoAsync(idToken);
                        if (lookup != _nameLookup) return;

                        if (userInfo != null && !string.IsNullOrEmpty(userInfo.Email))
                        {
                            // Extract name from email (before @ symbol) and format it
                            string userName = userInfo.Email.Contains("@")
                                ? userInfo.Email.Substring(0, userInfo.Email.IndexOf("@"))
                                : userInfo.Email;

                            // Capitalize first letter
                            if (!string.IsNullOrEmpty(userName))
                            {
                                userName = char.ToUpper(userName[0]) + userName.Substring(1);
                            }

                            UserDisplayNameText.Text = userName;
                            Log.Information("Loaded user display name from Firebase Auth: {DisplayName}", userName);
                            return;
                        }
                    }
                }
                catch (Exception firebaseEx)
                {
                    Log.Warning(firebaseEx, "Failed to retrieve user info from Firebase Auth");
                }

                // Fallback 3: Show generic user name
                UserDisplayNameText.Text = "User";
                Log.Warning("Could not retrieve user display name from any source");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load user display name");
                UserDisplayNameText.Text = "User";
            }
        }

        /// <summary>
        /// Loads and displays the application version
        /// </summary>
        private void LoadVersionInfo()
        {
            try
            {
                // Get the executing assembly version
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                if (version != null)
                {
                    // Format as Major.Minor.Build (compact)
                    VersionText.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
                }
                else
                {
                    VersionText.Text = "v1.0.0"; // Fallback
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to load version information");
                VersionText.Text = "v1.0.0"; // Fallback
            }
        }

        /// <summary>
        /// Toggles the drawer open/closed state
        /// </summary>
        public void ToggleDrawer()
        {
            // Used by the button and callable from outside; CloseMenu is the variant that only
            // closes.
            DrawerPopup.IsOpen = !DrawerPopup.IsOpen;
        }

        /// <summary>
        /// Handles hamburger button click to toggle drawer
        /// </summary>
        private void HamburgerButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ToggleDrawer();
                Log.Debug("Navigation drawer toggled. IsOpen: {IsOpen}", DrawerPopup.IsOpen);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to toggle navigation drawer");
            }
        }

        /// <summary>
        /// Handles backdrop click to close drawer
        /// </summary>
        private void Backdrop_Click(object sender, MouseButtonEventArgs e)
        {
            DrawerPopup.IsOpen = false;
        }

        /// <summary>
        /// Handles popup closed event
        /// </summary>
        private void DrawerPopup_Closed(object sender, EventArgs e)
        {
            Log.Debug("Navigation drawer closed");
        }

        /// <summary>
        /// Handles Help menu item click - Opens help page
        /// </summary>
        private void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The drawer is closed before the browser is launched so it is not left open
                // behind the new window.
                DrawerPopup.IsOpen = false; // Close drawer first

                // Open help page in default browser
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.pravaapp.example/help",
                    UseShellExecute = true
                });
                
                Log.Information("Help page opened from navigation drawer");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to open help page");
            }
        }

        /// <summary>
        /// Handles Settings menu item click
        /// </summary>
        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closing first matters here because ShowDialog blocks; otherwise the drawer would
                // stay open under the modal settings window.
                DrawerPopup.IsOpen = false; // Close drawer first

                // Open settings window
                var settingsWindow = new SettingsView
                {
                    Owner = Window.GetWindow(this)
                };
                // Blocks until the settings window closes, so the log line below is written after
                // it closes, not when it opens.
                settingsWindow.ShowDialog();

                Log.Information("Settings window opened from navigation drawer");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to open settings window");
                MessageBox.Show("Failed to open settings window. Please try again.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles About menu item click
        /// </summary>
        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DrawerPopup.IsOpen = false; // Close drawer first

                // Show about dialog
                ShowAboutDialog();

                Log.Information("About dialog opened from navigation drawer");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to show about dialog");
            }
        }

        /// <summary>
        /// Handles Logout menu item click
        /// </summary>
        private void LogoutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The drawer is closed before the event is raised, because handlers may tear down
                // or replace the hosting window.
                DrawerPopup.IsOpen = false; // Close drawer first

                // Raise logout requested event
                LogoutRequested?.Invoke(this, EventArgs.Empty);

                Log.Information("Logout requested from navigation drawer");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to handle logout request");
            }
        }

        /// <summary>
        /// Shows the about dialog using actual assembly version
        /// </summary>
        private void ShowAboutDialog()
        {
            // A null Version or a malformed "AboutMessage" format throws here, and the catch then
            // shows the fixed text instead.
            try
            {
                // Get the actual application version from assembly metadata
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

                // Use compact Major.Minor.Build format (e.g., "3.6.1")
                string cleanVersion = $"{version.Major}.{version.Minor}.{version.Build}";

                // Show simple version only, no other details
                string aboutText = string.Format(LocalizationService.GetUIText("AboutMessage"), cleanVersion);
                // "AboutMessage" must contain a {0} placeholder for the version.
                string aboutTitle = LocalizationService.GetUIText("AboutTitle");

                MessageBox.Show(aboutText, aboutTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to show about dialog");
                // Fallback to simple message if something goes wrong
                MessageBox.Show("ZallenixApp - Claim your Focus\n\nA focus and productivity tracking application.", 
                    "About ZallenixApp", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Refreshes the user display name (call this after login/logout)
        /// </summary>
        public void RefreshUserDisplayName()
        {
            // Fire-and-forget: the method returns before the new name is loaded.
            LoadUserDisplayName();
        }

        /// <summary>
        /// Programmatically closes the navigation drawer
        /// Useful for closing the drawer when navigating to other views
        /// </summary>
        public void CloseMenu()
        {
            try
            {
                if (DrawerPopup.IsOpen)
                {
                    DrawerPopup.IsOpen = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to close navigation drawer");
            }
        }

        /// <summary>
        /// Handle language change events
        /// </summary>
        private void OnLanguageChanged(object sender, LanguageChangedEventArgs e)
        {
            try
            {
                // Update UI on the dispatcher thread
                Dispatcher.Invoke(() =>
                {
                    ApplyLocalization();
                    Log.Information("Navigation drawer localization updated for language: {Language}", e.Language);
                });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to update navigation drawer localization");
            }
        }

        /// <summary>
        /// Apply localization to UI elements
        /// </summary>
        private void ApplyLocalization()
        {
            // Each element is null-checked so the method stays usable if it runs before the named
            // elements exist.
            try
            {
                // Update navigation drawer menu items
                if (SettingsText != null)
                    SettingsText.Text = LocalizationService.GetUIText("Settings");

                if (AboutText != null)
                    AboutText.Text = LocalizationService.GetUIText("About");

                if (LogoutText != null)
                    LogoutText.Text = LocalizationService.GetUIText("Logout");

                if (HelpText != null)
                    HelpText.Text = LocalizationService.GetUIText("Help");

                Log.Debug("Navigation drawer localization applied successfully");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to apply localization to navigation drawer");
            }
        }
    }
}
