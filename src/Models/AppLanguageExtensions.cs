using System.Globalization;
using System.Threading;

namespace lannotix.client.windows.Models
{
    public static class AppLanguageExtensions
    {
        /// <summary>
        /// Maps the Windows UI culture to an app language; a language the app does not have gives Spanish.
        /// </summary>
        public static AppLanguage DetectWindowsSystemLanguage()
        {
            return Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName switch
            {
                "en" => AppLanguage.English,
                "pt" => AppLanguage.Portuguese,
                _ => AppLanguage.Spanish
            };
        }

        public static string ToLanguageCode(this AppLanguage language)
        {
            return language switch
            {
                AppLanguage.English => "en",
                AppLanguage.Portuguese => "pt",
                _ => "es"
            };
        }
    }
}
