using System;
using System.IO;
using lannotix.client.windows.Models;
using Newtonsoft.Json;
using Serilog;

namespace lannotix.client.windows.Services
{
    public class UserSettingsChangedEventArgs : EventArgs
    {
        public UserSettingsChangedEventArgs(UserSettings oldSettings, UserSettings newSettings)
        {
            OldSettings = oldSettings;
            NewSettings = newSettings;
        }

        public UserSettings OldSettings { get; }
        public UserSettings NewSettings { get; }
    }

    /// <summary>
    /// The user's settings, kept in a per-user file; raises SettingsChanged synchronously on each update.
    /// </summary>
    public static class UserSettingsService
    {
        private static UserSettings _current;

        public static event EventHandler<UserSettingsChangedEventArgs> SettingsChanged;

        public static UserSettings CurrentSettings => _current ??= Load();

        public static void UpdateSettings(UserSettings settings)
        {
            var old = CurrentSettings;
            _current = settings;
            try
            {
                File.WriteAllText(AppDataPaths.GetFile("user_settings.json"), JsonConvert.SerializeObject(settings));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "UserSettingsService: could not save settings");
            }
            SettingsChanged?.Invoke(null, new UserSettingsChangedEventArgs(old, settings));
        }

        private static UserSettings Load()
        {
            try
            {
                var path = AppDataPaths.GetFile("user_settings.json");
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<UserSettings>(File.ReadAllText(path)) ?? UserSettings.CreateDefault();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "UserSettingsService: could not read settings, using defaults");
            }
            return UserSettings.CreateDefault();
        }
    }
}
