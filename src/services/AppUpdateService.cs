using System;
using System.Threading.Tasks;
using Serilog;
using Velopack;

namespace lannotix.client.windows.Services;

/// <summary>
/// This is a process-wide singleton; the constructor is private, so all access goes through
/// Instance.
/// </summary>
public sealed class AppUpdateService : IDisposable
{
    // CDN URL where Velopack releases are hosted.
    // Velopack reads releases.win.json from this path and compares versions.
    private static readonly string UpdateUrl =
        AppConfig.ServiceUrl("https://assets.example/releases/win");

    // Wait 60s after app launch before the first check — lets app finish loading first.
    private const int InitialDelayMs = 60_000;

    // Check every 4 hours (in milliseconds).
    private const int CheckIntervalMs = 4 * 60 * 60 * 1000;

    /// <summary>
    /// Lazy creation is thread-safe by default, so concurrent first access still creates exactly
    /// one instance.
    /// </summary>
    private static readonly Lazy<AppUpdateService> _lazy = new(() => new AppUpdateService());

    private UpdateManager? _mgr;
    private System.Timers.Timer? _timer;
    private UpdateInfo? _pendingUpdate;
    private bool _disposed;
    // Re-arming the timer and disposing it take turns, so Dispose cannot pull the timer away midway.
    private readonly object _timerLock = new();

    public static AppUpdateService Instance => _lazy.Value;

    /// <summary>
    /// Outcome of a manually triggered update check.
    /// </summary>
    public enum UpdateCheckResult
    {
        UpdateReady = 0,
        AlreadyUpToDate = 1,
        NotInstalled = 2,
        Failed = 3,
    }

    /// <summary>
    /// Fires on a background thread when an update has been downloaded and is ready to install.
    /// The string argument is the new version string, e.g. "3.16.0".
    /// Subscribers must marshal to the WPF dispatcher themselves.
    /// </summary>
    public event Action<string>? UpdateReady;

    private AppUpdateService() { }

    /// <summary>
    /// Starts the background update check loop.
    /// Safe to call from App.OnStartup — defers the first check by InitialDelayMs.
    /// </summary>
    public void Start()
    {
        // A non-installed run returns before the timer is set, so repeated calls in that case
        // create a new UpdateManager each time.
        if (_timer != null) return; // already started — guard against double-call

        try
        {
            _mgr = new UpdateManager(UpdateUrl);

            // IsInstalled is false when running from IDE/debug output folder, not from
            // the Velopack install location. Skip all checks in that case — no point
            // hammering the CDN during development.
            if (!_mgr.IsInstalled)
            {
                Log.Information("[AppUpdateService] Not running from Velopack install dir — skipping update checks (IDE mode).");
                return;
            }

            Log.Information("[AppUpdateService] Starting update service. Initial check in {Delay}s, then every {Interval}h.",
                InitialDelayMs / 1000, CheckIntervalMs / 3_600_000);

            // Single-shot timer for the initial check; we re-arm it in the callback.
            _timer = new System.Timers.Timer(InitialDelayMs);
            _timer.Elapsed += OnTimerElapsed;
            // With a one-shot timer the next check is only scheduled after the current one
            // finishes, so checks never overlap.
            _timer.AutoReset = false; // we manually restart after each check
            _timer.Start();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[AppUpdateService] Failed to initialise UpdateManager.");
        }
    }

    /// <summary>
    /// This is async void because it is an event handler. The catch keeps exceptions from escaping
    /// and ending the process.
    /// </summary>
    private async void OnTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            await CheckAndDownloadAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[AppUpdateService] Unhandled error in update check loop.");
        }
        finally
        {
            // Always restart the timer — even if the check failed.
            // First re-arm uses CheckIntervalMs; subsequent iterations also use it.
            lock (_timerLock)
            {
                if (_timer != null && !_disposed)
                {
                    // After the first run the interval switches from 60 s to 4 h. Any later call uses
                    // the 4 h interval.
                    _timer.Interval = CheckIntervalMs;
                    _timer.Start();
                }
            }
        }
    }

    private async Task CheckAndDownloadAsync()
    {
        // Timer checks keep running even after an update is pending, so a newer release may be
        // downloaded and replace _pendingUpdate.
        if (_mgr == null || !_mgr.IsInstalled) return;

        // Respect the global auto-update kill switch so it can be disabled
        // server-side without a new build (admin / emergency use case).
        try
        {
            // If this call throws, the check proceeds, so failing to read the config leaves
            // updates enabled.
            if (!GlobalConfigService.IsAutoUpdateEnabled())
            {
                Log.Information("[AppUpdateService] Auto-update disabled via GlobalConfigService.");
                return;
            }
        }
        catch
        {
            // GlobalConfigService not yet initialised — proceed normally.
        }

        Log.Information("[AppUpdateService] Checking for updates...");

        var updateInfo = await _mgr.CheckForUpdatesAsync();
        if (updateInfo == null)
        {
            Log.Information("[AppUpdateService] No update available.");
            return;
        }

        Log.Information("[AppUpdateService] Update available: {Version}", updateInfo.TargetFullRelease.Version);

        // Download silently — user is not disturbed during this.
        await _mgr.DownloadUpdatesAsync(updateInfo, progress =>
        {
            // Log progress at 25 % intervals for diagnostics.
            if (progress % 25 == 0)
                Log.Information("[AppUpdateService] Download progress: {Progress}%", progress);
        });

        // This is stored only after the download completes, so ApplyUpdateOnExit never sees a
        // partial download.
        _pendingUpdate = updateInfo;

        Log.Information("[AppUpdateService] Update downloaded and ready: {Version}", updateInfo.TargetFullRelease.Version);

        UpdateReady?.Invoke(updateInfo.TargetFullRelease.Version.ToString());
    }

    /// <summary>
    /// Forces a fresh check regardless of the scheduled timer and downloads any update found.
    /// Returns the outcome and, when an update is ready, its version string.
    /// </summary>
    public async Task<(UpdateCheckResult, string?)> CheckForUpdatesManualAsync()
    {
        if (_mgr == null || !_mgr.IsInstalled)
            return (UpdateCheckResult.NotInstalled, null);

        try
        {
            // An update has already been downloaded — nothing more to fetch.
            if (_pendingUpdate != null)
                return (UpdateCheckResult.UpdateReady, _pendingUpdate.TargetFullRelease.Version.ToString());

            Log.Information("[AppUpdateService] Manual update check triggered.");

            var updateInfo = await _mgr.CheckForUpdatesAsync();
            if (updateInfo == null)
            {
                Log.Information("[AppUpdateService] Manual check: no update available.");
                return (UpdateCheckResult.AlreadyUpToDate, null);
            }

            Log.Information("[AppUpdateService] Manual check: update available {Version}", updateInfo.TargetFullRelease.Version);

            await _mgr.DownloadUpdatesAsync(updateInfo, progress =>
            {
                if (progress % 25 == 0)
                    Log.Information("[AppUpdateService] Download progress: {Progress}%", progress);
            });

            _pendingUpdate = updateInfo;

            string version = updateInfo.TargetFullRelease.Version.ToString();
            Log.Information("[AppUpdateService] Manual check: update downloaded {Version}", version);

            // This event is raised on the caller's thread, before the result is returned.
            UpdateReady?.Invoke(version);
            return (UpdateCheckResult.UpdateReady, version);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[AppUpdateService] Manual update check failed.");
            return (UpdateCheckResult.Failed, null);
        }
    }

    /// <summary>
    /// Returns the currently installed version string, or null if not available.
    /// </summary>
    public string? GetCurrentVersion()
    {
        try
        {
            return _mgr?.IsInstalled == true
                ? _mgr.CurrentVersion?.ToString()
                : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[AppUpdateService] Failed to get current version.");
            return null;
        }
    }

    /// <summary>
    /// Applies a pending downloaded update once the current process has exited,
    /// using the Velopack apply helper.
    /// </summary>
    public void ApplyUpdateOnExit()
    {
        // With nothing downloaded this does nothing, and the app exits without updating.
        if (_pendingUpdate == null || _mgr == null) return;

        try
        {
            Log.Information("[AppUpdateService] Applying pending update {Version} on exit...",
                _pendingUpdate.TargetFullRelease.Version);
            // This starts a helper that waits for this process to exit, then applies the update
            // and restarts the app. It must be called just before shutdown.
            _mgr.WaitExitThenApplyUpdates(_pendingUpdate.TargetFullRelease, silent: false, restart: true, restartArgs: null);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[AppUpdateService] Failed to apply update on exit.");
        }
    }

    public void Dispose()
    {
        lock (_timerLock)
        {
            if (_disposed) return;
            _disposed = true;

            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= OnTimerElapsed;
                _timer.Dispose();
                _timer = null;
            }
        }

        // Dropping the manager makes later manual checks report NotInstalled.
        _mgr = null;
    }
}
