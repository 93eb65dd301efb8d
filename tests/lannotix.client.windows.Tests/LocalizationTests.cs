/*
 * Checks that language changes made through UserSettingsService raise LanguageChanged and switch
 * the texts LocalizationService returns. It also covers detecting the system language from the UI
 * culture, the default language before and after a user id is stored, and fallback to English.
 * Settings and secure storage are process-wide, so every test that changes them restores them in a
 * finally block.
 */
using System.Globalization;
using lannotix.client.windows.Models;
using lannotix.client.windows.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace lannotix.client.windows.Tests
{
    [Collection("StandIn")]
    public class LocalizationTests
    {
        // The fixture has pointed the per-user files at a temp folder before this runs.
        static LocalizationTests() => LocalizationService.Initialize();

        /// <summary>
        /// Swaps CurrentUICulture for a single call and restores it even if the call throws.
        /// </summary>
        private static T WithUICulture<T>(string culture, Func<T> action)
        {
            var saved = CultureInfo.CurrentUICulture;
            CultureInfo.CurrentUICulture = new CultureInfo(culture);
            try
            {
                return action();
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void SwitchingTheLanguageRaisesLanguageChangedAndSwitchesTheResourceTexts()
        {
            var original = UserSettingsService.CurrentSettings;
            var expected = new Dictionary<AppLanguage, string>
            {
                [AppLanguage.English] = "Forgot your password?",
                [AppLanguage.Spanish] = "¿Olvidaste tu contraseña?",
                [AppLanguage.Portuguese] = "Esqueceu sua senha?"
            };
            AppLanguage? raised = null;
            // Records only the most recent language the event carried.
            EventHandler<LanguageChangedEventArgs> handler = (_, e) => raised = e.Language;
            LocalizationService.LanguageChanged += handler;
            try
            {
                // false sorts before true, so the language already in effect comes last. Every
                // UpdateSettings call therefore switches to a language different from the one
                // before it.
                foreach (var language in expected.Keys.OrderBy(l => l == original.Language))
                {
                    // Reset each round so a value left over from the previous language cannot
                    // satisfy the assertion.
                    raised = null;
                    var settings = UserSettingsService.CurrentSettings.Clone();
                    settings.Language = language;
                    UserSettingsService.UpdateSettings(settings);

                    Assert.Equal(language, raised);
                    Assert.Equal(expected[language], LocalizationService.GetUIText("ForgotPassword"));
                }
            }
            finally
            {
                LocalizationService.LanguageChanged -= handler;
                UserSettingsService.UpdateSettings(original);
            }
        }

        [Theory]
        [InlineData("en-US", AppLanguage.English)]
        [InlineData("es-ES", AppLanguage.Spanish)]
        [InlineData("pt-BR", AppLanguage.Portuguese)]
        [InlineData("fr-FR", AppLanguage.Spanish)]
        public void TheSystemLanguageIsDetectedFromTheUICulture(string culture, AppLanguage expected)
        {
            Assert.Equal(expected, WithUICulture(culture, AppLanguageExtensions.DetectWindowsSystemLanguage));
        }

        [Fact]
        public void DefaultsUseTheSystemLanguageUntilAUserIdIsStoredThenSpanish()
        {
            try
            {
                // With storage cleared there is no stored user id, so the default follows the
                // en-US UI culture to English.
                SecureStorage.ClearAll();
                Assert.Equal(AppLanguage.English, WithUICulture("en-US", UserSettings.CreateDefault).Language);
                SecureStorage.StoreUserId("user-1");
                // Once a user id is stored, the default is Spanish even under en-US.
                Assert.Equal(AppLanguage.Spanish, WithUICulture("en-US", UserSettings.CreateDefault).Language);
            }
            finally
            {
                SecureStorage.ClearAll();
            }
        }

        [Fact]
        public void AScoreTextMissingInTheLanguageFallsBackToEnglish()
        {
            var original = UserSettingsService.CurrentSettings;
            var settings = original.Clone();
            settings.Language = AppLanguage.Spanish;
            UserSettingsService.UpdateSettings(settings);
            try
            {
                // The settings are Spanish but the JSON holds only DailyScoreTextEn, so the
                // English text is returned.
                Assert.Equal("Great focus", LocalizationService.GetLocalizedScoreText(JObject.Parse("{DailyScoreTextEn:'Great focus'}")));
            }
            finally
            {
                UserSettingsService.UpdateSettings(original);
            }
        }

        [Fact]
        public void AKeyNoResourceHoldsComesBackAsItself()
        {
            Assert.Equal("NoSuchTextKey", LocalizationService.GetUIText("NoSuchTextKey"));
        }
    }
}
