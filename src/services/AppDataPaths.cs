using System;
using System.IO;

namespace lannotix.client.windows.Services
{
    /// <summary>
    /// The per-user folder of the app's files (settings, secure storage, records, cached config).
    /// </summary>
    public static class AppDataPaths
    {
        public static string GetFile(string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LannoTix");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}
