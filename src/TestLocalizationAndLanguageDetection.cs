/*
 * Checks language detection, localized UI text and the data-submission timer against live
 * application state. RunTests calls six checks in order and rethrows the first failure after
 * logging it. Several checks change global state to test it: the current thread's UI culture,
 * SecureStorage credentials and UserSettingsService's current settings. Each saves the original
 * first and restores it in a finally block, so a failed check does not leave the app in test
 * state. Language checks drive LocalizationService indirectly, pushing a cloned settings object
 * with a different Language through UserSettingsService.UpdateSettings. The last check reads a
 * private MainWindow field by reflection, so it needs a running WPF application with a MainWindow.
 */
using System;
using System.Threading;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;

namespace lannotix.client.windows
{
    /// <summary>
    /// Test class to verify localization and language detection functionality
    /// This can be used to test the language detection service integration
    /// </summary>
    public static class TestLocalizationAndLanguageDetection
    {
        /// <summary>
        /// Test the complete localization workflow
        /// </summary>
        public static void RunTests()
        {
            // Order matters: the fourth and fifth checks call GetUIText without calling
            // LocalizationService.Initialize themselves, and they run after the third check, which
            // does.
            Serilog.Log.Information("=== STARTING LOCALIZATION AND LANGUAGE DETECTION TESTS ===");

            try
            {
                // Test 1: Windows Language Detection
                TestWindowsLanguageDetection();

                // Test 2: UserSettings Default Language Detection
                TestUserSettingsLanguageDetection();

                // Test 3: Localization Service Resource Loading
                TestLocalizationServiceResourceLoading();

                // Test 4: Authentication View Translations
                TestAuthenticationViewTranslations();

                // Test 5: Language Switching
                TestLanguageSwitching();

                // Test 6: Data Ingestion System
                TestDataIngestionSystem();

                Serilog.Log.Information("=== ALL LOCALIZATION AND DATA INGESTION TESTS PASSED ===");
            }
            catch (Exception ex)
            {
                // The failure is logged and rethrown unchanged, so callers see the first failing
                // check and later checks do not run; a failure in TestDataIngestionSystem is
                // logged twice, once there and once here.
                Serilog.Log.Error(ex, "=== LOCALIZATION TESTS FAILED ===");
                throw;
            }
        }

        private static void TestWindowsLanguageDetection()
        {
            Serilog.Log.Information("Testing Windows language detection...");

            // Test the detection method
            var detectedLanguage = AppLanguageExtensions.DetectWindowsSystemLanguage();
            
            // Verify it returns a valid language
            if (!Enum.IsDefined(typeof(AppLanguage), detectedLanguage))
            {
                // Enum.IsDefined rejects an AppLanguage value cast from an integer with no named
                // member, which an enum-typed return can still carry.
                throw new Exception("DetectWindowsSystemLanguage returned invalid AppLanguage value");
            }

            Serilog.Log.Information("Detected Windows language: {Language}", detectedLanguage);

            // Test specific culture mappings by temporarily changing culture
            var originalCulture = Thread.CurrentThread.CurrentUICulture;
            
            // Detection is checked by setting the current thread's UI culture, so these
            // expectations hold only if DetectWindowsSystemLanguage follows that culture; the
            // finally block puts the original culture back even when a check throws, so later
            // checks and the app keep the user's culture.
            try
            {
                // Test English
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                var englishDetection = AppLanguageExtensions.DetectWindowsSystemLanguage();
                if (englishDetection != AppLanguage.English)
                    throw new Exception($"Expected English, got {englishDetection}");

                // Test Spanish
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("es-ES");
                var spanishDetection = AppLanguageExtensions.DetectWindowsSystemLanguage();
                if (spanishDetection != AppLanguage.Spanish)
                    throw new Exception($"Expected Spanish, got {spanishDetection}");

                // Test Portuguese
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("pt-BR");
                var portugueseDetection = AppLanguageExtensions.DetectWindowsSystemLanguage();
                if (portugueseDetection != AppLanguage.Portuguese)
                    throw new Exception($"Expected Portuguese, got {portugueseDetection}");

                // Test unsupported language (should default to Spanish)
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("fr-FR");
                // The test expects a culture with no AppLanguage of its own, here fr-FR, to fall
                // back to Spanish.
                var frenchDetection = AppLanguageExtensions.DetectWindowsSystemLanguage();
                if (frenchDetection != AppLanguage.Spanish)
                    throw new Exception($"Expected Spanish fallback for French, got {frenchDetection}");
            }
            finally
            {
                // Restore original culture
                Thread.CurrentThread.CurrentUICulture = originalCulture;
            }

            Serilog.Log.Information("Windows language detection tests passed");
        }

        private static void TestUserSettingsLanguageDetection()
        {
            Serilog.Log.Information("Testing UserSettings language detection...");

            // Backup current authentication state
            var originalUserId = SecureStorage.RetrieveUserId();
            // Every stored credential is read before ClearAll so the finally block can write the
            // same state back; without this backup the test would leave the user's stored
            // credentials erased.
            var originalToken = SecureStorage.RetrieveToken();
            var originalRefreshToken = SecureStorage.RetrieveRefreshToken();
            var originalEmail = SecureStorage.RetrieveUserEmail();
            var originalRememberMe = SecureStorage.GetRememberMe();

            try
            {
                // Test unauthenticated user (should use detected language)
                SecureStorage.ClearAll();
                // With storage cleared there is no stored user id, and CreateDefault is expected
                // to take its language from DetectWindowsSystemLanguage.
                var unauthenticatedSettings = UserSettings.CreateDefault();
                var detectedLanguage = AppLanguageExtensions.DetectWindowsSystemLanguage();
                
                if (unauthenticatedSettings.Language != detectedLanguage)
                    throw new Exception($"Unauthenticated user should get detected language {detectedLanguage}, got {unauthenticatedSettings.Language}");

                // Test authenticated user (should always be Spanish)
                SecureStorage.StoreUserId("test-user-id");
                // Storing only a user id is enough for this check to count the user as
                // authenticated; Spanish is then expected whatever the system culture is, so on a
                // Spanish system both cases give the same language.
                var authenticatedSettings = UserSettings.CreateDefault();
                
                if (authenticatedSettings.Language != AppLanguage.Spanish)
                    throw new Exception($"Authenticated user should get Spanish default, got {authenticatedSettings.Language}");
            }
            finally
            {
                // Restore original authentication state
                if (!string.IsNullOrEmpty(originalUserId))
                {
                    // Restores the saved id and the rest of the signed-in state ClearAll removed, or
                    // clears storage when there was no id.
                    SecureStorage.StoreUserId(originalUserId);
                    SecureStorage.StoreToken(originalToken);
                    SecureStorage.StoreRefreshToken(originalRefreshToken);
                    SecureStorage.StoreUserEmail(originalEmail);
                    SecureStorage.StoreRememberMe(originalRememberMe);
                }
                else
                {
                    // No user id was stored originally, so storage is cleared again instead of
                    // being written back; this also removes the test user id stored above.
                    SecureStorage.ClearAll();
                }
            }

            Serilog.Log.Information("UserSettings language detection tests passed");
        }

        private static void TestLocalizationServiceResourceLoading()
        {
            Serilog.Log.Information("Testing LocalizationService resource loading...");

            // Initialize localization service
            LocalizationService.Initialize();

            // Test critical authentication keys for all languages
            var criticalKeys = new[]
            {
                "Login", "Register", "Email", "Password", "ConfirmPassword", "RememberMe",
                "SignInWithGoogle", "RegisterWithGoogle", "ForgotPassword", "BackToLogin",
                "RecoverPassword", "SendRecoveryEmail", "PleaseEnterEmail", "PleaseEnterPassword",
                "PasswordsDoNotMatch", "InputError", "Success", "RegistrationSuccessful",
                "PasswordRecoveryEmailSent", "ClaimYourFocus"
            };

            // The original settings object is kept, and each language uses a Clone, so the
            // original's Language is never changed and it can be passed back in the finally block.
            var originalSettings = UserSettingsService.CurrentSettings;

            try
            {
                // Test each language
                foreach (AppLanguage language in Enum.GetValues<AppLanguage>())
                {
                    Serilog.Log.Information("Testing resource loading for language: {Language}", language);

                    // Set test language
                    var testSettings = originalSettings.Clone();
                    testSettings.Language = language;
                    // Pushing settings through UpdateSettings is how the test switches
                    // LocalizationService's language; GetUIText below is expected to follow the
                    // change.
                    UserSettingsService.UpdateSettings(testSettings);

                    // Test critical keys
                    foreach (var key in criticalKeys)
                    {
                        var translatedText = LocalizationService.GetUIText(key);
                        
                        // No key may come back null or empty for any AppLanguage member, so adding
                        // an enum value requires all twenty keys to have text for it.
                        if (string.IsNullOrEmpty(translatedText))
                        {
                            throw new Exception($"Key '{key}' returned empty text for language {language}");
                        }

                        // Verify that ClaimYourFocus is never translated
                        if (key == "ClaimYourFocus" && translatedText != "Claim your Focus")
                        {
                            // ClaimYourFocus is the one key that must return the exact English
                            // text in every language, including Spanish and Portuguese.
                            throw new Exception($"'Claim your Focus' should never be translated, got: {translatedText}");
                        }

                        // Logged at Debug level, so the per-key output appears only when that
                        // level is enabled.
                        Serilog.Log.Debug("Key '{Key}' for {Language}: '{Text}'", key, language, translatedText);
                    }
                }
            }
            finally
            {
                // Restore original settings
                UserSettingsService.UpdateSettings(originalSettings);
            }

            Serilog.Log.Information("LocalizationService resource loading tests passed");
        }

        private static void TestAuthenticationViewTranslations()
        {
            Serilog.Log.Information("Testing authentication view translations...");

            var originalSettings = UserSettingsService.CurrentSettings;

            try
            {
                // Test Spanish translations
                var spanishSettings = originalSettings.Clone();
                spanishSettings.Language = AppLanguage.Spanish;
                // Each language in this check starts from a fresh clone of the original settings
                // rather than from the previous language's object.
                UserSettingsService.UpdateSettings(spanishSettings);

                // Verify some key translations exist
                if (string.IsNullOrEmpty(LocalizationService.GetUIText("Login")))
                    throw new Exception("Spanish login text should not be empty");

                var emailText = LocalizationService.GetUIText("Email");
                // Spanish is expected to keep the English word for "Email", so any translated
                // value here fails the check.
                if (emailText != "Email")
                    throw new Exception($"Expected 'Email' in Spanish, got '{emailText}'");

                Serilog.Log.Information("Spanish authentication translations verified");

                // Test Portuguese translations
                var portugueseSettings = originalSettings.Clone();
                portugueseSettings.Language = AppLanguage.Portuguese;
                UserSettingsService.UpdateSettings(portugueseSettings);

                // For Portuguese only non-empty text is required, not a specific word.
                if (string.IsNullOrEmpty(LocalizationService.GetUIText("Register")))
                    throw new Exception("Portuguese register text should not be empty");

                Serilog.Log.Information("Portuguese authentication translations verified");

                // Test English translations
                var englishSettings = originalSettings.Clone();
                englishSettings.Language = AppLanguage.English;
                UserSettingsService.UpdateSettings(englishSettings);

                var passwordText = LocalizationService.GetUIText("Password");
                // "Password" must come back exactly as written, confirming the English resources
                // are selected after the switch.
                if (passwordText != "Password")
                    throw new Exception($"Expected 'Password' in English, got '{passwordText}'");

                Serilog.Log.Information("English authentication translations verified");
            }
            finally
            {
                // Restore original settings
                UserSettingsService.UpdateSettings(originalSettings);
            }

            Serilog.Log.Information("Authentication view translation tests passed");
        }

        private static void TestLanguageSwitching()
        {
            Serilog.Log.Information("Testing dynamic language switching...");

            var originalSettings = UserSettingsService.CurrentSettings;
            // These locals are written by the handler below; eventLanguage starts as Spanish but
            // is checked only after the fired flag is confirmed, so its initial value cannot pass
            // the check on its own.
            bool languageChangeEventFired = false;
            AppLanguage eventLanguage = AppLanguage.Spanish;

            // Subscribe to language change event
            EventHandler<LanguageChangedEventArgs> eventHandler = (sender, e) =>
            {
                languageChangeEventFired = true;
                eventLanguage = e.Language;
            };

            try
            {
                // The handler is subscribed inside try so the finally block always removes it,
                // keeping this closure from receiving later language changes.
                LocalizationService.LanguageChanged += eventHandler;

                // Test switching from Spanish to English
                var englishSettings = originalSettings.Clone();
                englishSettings.Language = AppLanguage.English;
                // The event is expected to be raised as a result of this UpdateSettings call
                // rather than by any direct LocalizationService call.
                UserSettingsService.UpdateSettings(englishSettings);

                // Allow event to process
                Thread.Sleep(100);

                // The Sleep(100) above blocks this thread for a tenth of a second so an event
                // raised on another thread has time to arrive; an event raised synchronously has
                // already set the flag.
                if (!languageChangeEventFired)
                    throw new Exception("Language change event did not fire");

                if (eventLanguage != AppLanguage.English)
                    throw new Exception($"Expected English in event, got {eventLanguage}");

                // Besides the event, the service's own CurrentLanguage must report English.
                if (LocalizationService.CurrentLanguage != AppLanguage.English)
                    throw new Exception($"Current language should be English, got {LocalizationService.CurrentLanguage}");
            }
            finally
            {
                LocalizationService.LanguageChanged -= eventHandler;
                // Settings are restored after unsubscribing, so the switch back to the original
                // language is not recorded by this test's handler.
                UserSettingsService.UpdateSettings(originalSettings);
            }

            Serilog.Log.Information("Dynamic language switching tests passed");
        }

        /// <summary>
        /// Tests the automatic data ingestion system setup
        /// </summary>
        public static void TestDataIngestionSystem()
        {
            Serilog.Log.Information("Testing automatic data ingestion system...");

            try
            {
                // Test that the timer is properly configured
                var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                // A missing window or a window of another type leaves mainWindow null and ends in
                // the final else; if Application.Current itself is null, the read above throws
                // before reaching here, and the catch below logs and rethrows it.
                if (mainWindow != null)
                {
                    // Use reflection to access the private timer field for testing
                    var timerField = typeof(MainWindow).GetField("submissionTimer", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    
                    // GetField returns null when no private instance field named submissionTimer
                    // exists, so renaming the field in MainWindow makes this check throw, and a
                    // field of another type fails the null check below.
                    if (timerField != null)
                    {
                        var timer = timerField.GetValue(mainWindow) as System.Timers.Timer;
                        // The expected interval is 300000 ms, which is 5 × 60 × 1000, and Enabled
                        // must be true, meaning the timer has been started.
                        if (timer != null)
                        {
                            // Verify timer interval is 5 minutes (300,000 milliseconds)
                            if (timer.Interval != 300000)
                            {
                                throw new Exception($"Timer interval should be 300000ms (5 minutes), but is {timer.Interval}ms");
                            }

                            // Verify timer is enabled
                            if (!timer.Enabled)
                            {
                                throw new Exception("Submission timer should be enabled");
                            }

                            Serilog.Log.Information("Automatic submission timer configuration verified: 5-minute interval, enabled");
                        }
                        else
                        {
                            throw new Exception("Submission timer is null");
                        }
                    }
                    else
                    {
                        throw new Exception("Could not access submission timer field");
                    }
                }
                else
                {
                    throw new Exception("MainWindow instance not found");
                }

                // Test that settings include LastSubmissionTime
                var lastSubmissionTime = Properties.Settings.Default.LastSubmissionTime;
                // LastSubmissionTime is only logged, not checked; DateTime.MinValue is shown as
                // "Never", and any other value in year-month-day, 24-hour form.
                Serilog.Log.Information("Current last submission time: {LastSubmissionTime}", lastSubmissionTime == DateTime.MinValue ? "Never" : lastSubmissionTime.ToString("yyyy-MM-dd HH:mm:ss"));

                Serilog.Log.Information("Data ingestion system tests passed");
            }
            catch (Exception ex)
            {
                // Logged here and rethrown unchanged, so RunTests logs the same exception again
                // before passing it on.
                Serilog.Log.Error(ex, "Data ingestion system test failed");
                throw;
            }
        }
    }
}
