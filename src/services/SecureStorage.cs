/*
 * Keeps each value under a fixed key in one JSON dictionary file. Every Get and Set reads the
 * whole file and Set rewrites it, all under one lock, so calls within this process don't
 * interleave. Protection is applied to each value, not to the file. After ClearAll deletes the
 * file, every getter returns null and GetRememberMe returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Serilog;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// The signed-in user's tokens and identity in a per-user file; each value is protected with DPAPI
    /// (current user) where the OS has it, and kept as it is elsewhere.
    /// </summary>
    public static class SecureStorage
    {
        private static readonly object _lock = new object();

        public static void StoreToken(string token) => Set("token", token);
        public static string RetrieveToken() => Get("token");
        public static void StoreRefreshToken(string refreshToken) => Set("refresh_token", refreshToken);
        public static string RetrieveRefreshToken() => Get("refresh_token");
        public static void StoreUserEmail(string email) => Set("user_email", email);
        public static string RetrieveUserEmail() => Get("user_email");
        public static void StoreUserId(string userId) => Set("user_id", userId);
        public static string RetrieveUserId() => Get("user_id");
        public static void StoreRememberMe(bool rememberMe) => Set("remember_me", rememberMe.ToString());
        /// <summary>
        /// Stored as "True" or "False". A missing or unreadable value gives false.
        /// </summary>
        public static bool GetRememberMe() => Get("remember_me") == bool.TrueString;

        public static void ClearAll()
        {
            lock (_lock)
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(StorePath);
            }
        }

        private static string StorePath => AppDataPaths.GetFile("secure_storage.json");

        private static string Get(string key)
        {
            lock (_lock)
            {
                var values = Read();
                // A missing key gives null, and so does a value that cannot be unprotected.
                return values.TryGetValue(key, out var value) ? Unprotect(value) : null;
            }
        }

        private static void Set(string key, string value)
        {
            lock (_lock)
            {
                var values = Read();
                // A null value is stored as an empty string, so reading it back gives "" rather
                // than null.
                values[key] = Protect(value ?? string.Empty);
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(values));
            }
        }

        private static Dictionary<string, string> Read()
        {
            try
            {
                // An unreadable file is treated as empty. The next Set then rewrites the file with
                // only its own key.
                if (File.Exists(StorePath))
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StorePath)) ?? new();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SecureStorage: store unreadable, starting empty");
            }
            return new Dictionary<string, string>();
        }

        private static string Protect(string value)
        {
            // Outside Windows values are written and read as they are.
            if (!OperatingSystem.IsWindows()) return value;
            // CurrentUser scope means only the same Windows account can unprotect it. Base64 turns
            // the bytes into a JSON string.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }

        private static string Unprotect(string value)
        {
            if (!OperatingSystem.IsWindows()) return value;
            try
            {
                // A value written by another account, or stored as plain text, throws here and is
                // returned as null.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SecureStorage: a stored value could not be unprotected");
                return null;
            }
        }
    }
}
