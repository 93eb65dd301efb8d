using lannotix.client.windows.Services;

namespace lannotix.client.windows.Models
{
    public class UserSettings
    {
        public AppLanguage Language { get; set; }

        /// <summary>
        /// A signed-in user starts in Spanish; before sign-in the system language is used.
        /// </summary>
        public static UserSettings CreateDefault()
        {
            return new UserSettings
            {
                Language = string.IsNullOrEmpty(SecureStorage.RetrieveUserId())
                    ? AppLanguageExtensions.DetectWindowsSystemLanguage()
                    : AppLanguage.Spanish
            };
        }

        public UserSettings Clone() => (UserSettings)MemberwiseClone();
    }
}
