/*
 * Finds an app's icon by process name. GetIconAsync first checks an in-memory cache that ignores
 * case. On a miss it works on a thread-pool thread: it locates the executable of a running process
 * with that name, extracts the file's first icon through shell32, and re-encodes it as PNG into a
 * frozen BitmapImage that it then caches. The _hasIcons flag lets callers ask about icons without
 * touching the nested Icons class, whose static dictionary holds imaging types. Failures return
 * null and are never cached, so a later call tries again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Serilog;

namespace lannotix.client.windows.Helpers
{
    /// <summary>
    /// Icons of apps by source (process name, e.g. "chrome.exe"), taken from the executable of a running
    /// process of that name. Null when no such process is running or its file cannot be read.
    /// </summary>
    public static class AppIconCache
    {
        // The icons live in Icons, so asking HasIcons touches no imaging type (AppStatsRepository also runs in the
        // tests, where WPF is absent).
        private static volatile bool _hasIcons;

        public static bool HasIcons => _hasIcons;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ExtractIcon(IntPtr hInst, string exeFileName, int iconIndex);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static BitmapImage TryGetCached(string source)
        {
            // The flag is tested first, so Icons and its BitmapImage dictionary are only
            // initialized once a first icon has been stored.
            return _hasIcons && !string.IsNullOrEmpty(source) ? Icons.Get(source) : null;
        }

        public static Task<BitmapImage> GetIconAsync(string source)
        {
            var cached = TryGetCached(source);
            // An empty source, or a cache hit, returns an already completed task without starting
            // any work.
            if (cached != null || string.IsNullOrEmpty(source)) return Task.FromResult(cached);
            // Concurrent calls for the same uncached source each load the icon, and the later Set
            // overwrites the earlier one.
            return Task.Run(() =>
            {
                var icon = LoadIcon(source);
                if (icon != null) Icons.Set(source, icon);
                return icon;
            });
        }

        private static class Icons
        {
            private static readonly ConcurrentDictionary<string, BitmapImage> _bySource = new(StringComparer.OrdinalIgnoreCase);

            public static BitmapImage Get(string source) => _bySource.TryGetValue(source, out var icon) ? icon : null;

            public static void Set(string source, BitmapImage icon)
            {
                _bySource[source] = icon;
                // The flag is written after the entry is stored, so any reader that sees true
                // finds at least one icon.
                _hasIcons = true;
            }
        }

        private static BitmapImage LoadIcon(string source)
        {
            var hIcon = IntPtr.Zero;
            try
            {
                var exePath = FindExecutable(source);
                if (exePath == null) return null;
                // Index 0 is the first icon embedded in the executable.
                hIcon = ExtractIcon(IntPtr.Zero, exePath, 0);
                // ExtractIcon returns 1 when the file is not an executable, DLL or icon file, and
                // zero when the file has no icon. Neither is a usable handle.
                if (hIcon == IntPtr.Zero || hIcon == (IntPtr)1) return null;
                // Encoding to PNG and loading with OnLoad gives a bitmap that no longer depends on
                // the HICON, so the handle can be destroyed in finally. Freeze lets the UI thread
                // use a bitmap created on a pool thread.
                var frame = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(frame));
                var stream = new MemoryStream();
                encoder.Save(stream);
                stream.Position = 0;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception ex)
            {
                Log.Debug("AppIconCache: No icon for {Source}: {Message}", source, ex.Message);
                return null;
            }
            finally
            {
                // The same two non-handle values are excluded, so DestroyIcon only receives a real
                // icon handle.
                if (hIcon != IntPtr.Zero && hIcon != (IntPtr)1) DestroyIcon(hIcon);
            }
        }

        private static string FindExecutable(string source)
        {
            // GetProcessesByName takes the name without its extension, so "chrome.exe" is looked
            // up as "chrome".
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(source)))
            {
                using (process)
                {
                    try
                    {
                        var path = process.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(path)) return path;
                    }
                    catch (Exception)
                    {
                        // Access to another user's or an elevated process is denied; try the next one.
                    }
                }
            }
            return null;
        }
    }
}
