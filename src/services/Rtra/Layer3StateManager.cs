using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using lannotix.client.windows.Models.Rtra;

namespace lannotix.client.windows.Services.Rtra;

/// <summary>
/// Singleton manager for Layer 3 behavioral state - ensures consistent data across all UI components.
/// Computes RTRA from ALL cloud L3 records (not just loaded items) and caches for instant UI rendering.
/// </summary>
public class Layer3StateManager : IDisposable
{
    private static Layer3StateManager? _instance;
    private static readonly object _instanceLock = new object();

    private readonly RiskAssessmentOrchestrator _orchestrator;
    private readonly DataManager _dataManager;
    private readonly SemaphoreSlim _updateLock = new(1, 1);

    private Layer3State _currentState = Layer3State.Loading();
    private string? _userId;
    private System.Timers.Timer? _periodicUpdateTimer;
    private bool _disposed;
    private string? _currentAppSource;
    private string? _currentAppSubtype;
    private long _currentAppFocusStartMs;

    // Registry location for state persistence (survives restarts)
    private const string PERSISTED_STATE_KEY = @"SOFTWARE\LannoTix\Layer3State";
    private const string PERSISTED_STATE_VALUE = "StateJson";

    // Throttling tracking
    private readonly Dictionary<UpdateSource, long> _lastUpdateBySource = new();

    // Periodic update interval (15 seconds)
    private const int PERIODIC_UPDATE_INTERVAL_MS = 15000;

    #region Events

    /// <summary>Event fired when Layer3 state is updated</summary>
    public event Action<Layer3State>? StateChanged;

    /// <summary>Event fired when assessment is updated (for backwards compatibility)</summary>
    public event Action<UnifiedAssessment>? AssessmentUpdated;

    #endregion

    #region Constructor

    private Layer3StateManager(
        RiskAssessmentOrchestrator orchestrator,
        DataManager dataManager)
    {
        _orchestrator = orchestrator;
        _dataManager = dataManager;
    }

    #endregion

    #region Static Instance Methods

    /// <summary>
    /// Creates a new singleton instance of Layer3StateManager.
    /// Call this once when the backend starts.
    /// </summary>
    public static Layer3StateManager CreateInstance(
        RiskAssessmentOrchestrator orchestrator,
        DataManager dataManager)
    {
        lock (_instanceLock)
        {
            // Replacing the singleton disposes the previous instance first, stopping its timer so
            // two managers never refresh on the same interval; Dispose only clears _instance when
            // it still points at that instance.
            _instance?.Dispose();
            _instance = new Layer3StateManager(orchestrator, dataManager);
            return _instance;
        }
    }

    /// <summary>
    /// Gets the singleton instance. Returns null if not initialized.
    /// This allows UI components to subscribe even if initialization happens later.
    /// </summary>
    public static Layer3StateManager? GetInstance()
    {
        lock (_instanceLock)
        {
            return _instance;
        }
    }

    #endregion

    #region Initialization

    /// <summary>
    /// Initialize with user ID and start periodic updates
    /// </summary>
    public async Task InitializeAsync(string userId)
    {
        _userId = userId;

        Log.Information("Layer3StateManager: Initializing for user {UserId}", userId);

        // Initial computation
        await UpdateStateAsync(UpdateSource.INITIAL_LOAD, forceL2Refresh: true);

        // Start periodic updates (every 15 seconds)
        _periodicUpdateTimer = new System.Timers.Timer(PERIODIC_UPDATE_INTERVAL_MS);
        _periodicUpdateTimer.Elapsed += OnPeriodicUpdate;
        _periodicUpdateTimer.AutoReset = true;
        _periodicUpdateTimer.Start();

        Log.Information("Layer3StateManager: Initialized with {Interval}ms periodic updates", PERIODIC_UPDATE_INTERVAL_MS);
    }

    #endregion

    #region State Updates

    /// <summary>
    /// Update state from a specific source
    /// </summary>
    /// <param name="source">What triggered this update</param>
    /// <param name="forceL2Refresh">Force refresh of L2 behavioral enrichment</param>
    public async Task<Layer3State> UpdateStateAsync(UpdateSource source, bool forceL2Refresh = false)
    {
        if (string.IsNullOrEmpty(_userId))
        {
            return _currentState;
        }

        // Check throttle
        if (ShouldThrottle(source))
        {
            Log.Debug("Layer3StateManager: Throttled update from {Source}", source);
            return _currentState;
        }

        // Try to acquire lock (non-blocking, skip if already updating)
        if (!await _updateLock.WaitAsync(100))
        {
            Log.Debug("Layer3StateManager: Update already in progress, skipping {Source}", source);
            return _currentState;
        }

        // The lock is released in finally on success and on failure, so an exception in the
        // computation never blocks later updates.
        try
        {
            // Get ALL records from cloud (not just loaded items)
            var allRecords = _dataManager.LoadRecords();

            // Compute assessment from ALL records, passing current app source context
            var (unifiedAssessment, l3Assessment, l3DataMetrics) =
                await _orchestrator.ComputeUnifiedAssessmentAsync(allRecords, _userId, forceL2Refresh, _currentAppSource, _currentAppSubtype, _currentAppFocusStartMs);

            // Create Ready state
            _currentState = Layer3State.Ready(
                unifiedAssessment,
                l3Assessment,
                _orchestrator != null ? unifiedAssessment.Layer2Assessment : null,
                l3DataMetrics,
                source);

            // Record update time for throttling
            RecordUpdate(source);

            // Persist state for restart continuity
            PersistState(unifiedAssessment);

            // Fire events
            StateChanged?.Invoke(_currentState);
            AssessmentUpdated?.Invoke(unifiedAssessment);

            return _currentState;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Layer3StateManager: Error computing assessment from {Source}", source);
            // On failure the cached state becomes Error and replaces any earlier Ready state.
            // GetStaleness then reports STALE until the next success.
            _currentState = Layer3State.Error(ex.Message);
            StateChanged?.Invoke(_currentState);
            return _currentState;
        }
        finally
        {
            _updateLock.Release();
        }
    }

    /// <summary>
    /// Quick update for immediate UI feedback (no forced L2 refresh)
    /// </summary>
    public async Task<Layer3State> QuickUpdateAsync(UpdateSource source)
    {
        // USER_MANUAL_REFRESH bypasses throttle in ShouldThrottle()
        // Don't force L2 - this is a local quick update for immediate UI feedback
        // Cloud L2 data from OTHER devices is already queried in ComputeUnifiedAssessmentAsync
        return await UpdateStateAsync(source, forceL2Refresh: false);
    }

    /// <summary>
    /// Set current app context so periodic/refresh updates keep the new current session
    /// distinct from historical records (prevents dedup against the sealed foreground fragment).
    /// </summary>
    public void SetCurrentApp(string? source, string? subtype)
    {
        // A new foreground app restarts the focus clock. A subtype change within the same app
        // keeps the original start time, so a session is measured from the moment its app gained
        // focus.
        if (source != _currentAppSource)
        {
            _currentAppSource = source;
            _currentAppSubtype = subtype; // may be null for non-composite-key apps
            _currentAppFocusStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        else if (subtype != _currentAppSubtype)
        {
            _currentAppSubtype = subtype;
            // Keep original focusStartMs if same app+subtype
        }
    }

    /// <summary>
    /// Get the current tracked app source, subtype, and focus start time.
    /// Used by backend to seal outgoing app fragments before recording a new fragment.
    /// </summary>
    public (string? source, string? subtype, long focusStartMs) GetCurrentApp()
    {
        return (_currentAppSource, _currentAppSubtype, _currentAppFocusStartMs);
    }

    #endregion

    #region State Access

    /// <summary>
    /// Get current state (never null)
    /// </summary>
    public Layer3State GetCurrentState() => _currentState;

    /// <summary>
    /// Get current staleness level
    /// </summary>
    public Staleness GetStaleness()
    {
        // Loading and Error states have no valid ComputedAt, so they always count as STALE.
        if (_currentState.Type != Layer3StateType.Ready)
        {
            return Staleness.STALE;
        }

        // Age in milliseconds. For example, an age of 12000 is RECENT (5000 to 29999), and an age
        // of 45000 is AGING (30000 to 59999).
        var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _currentState.ComputedAt;

        return age switch
        {
            < 5000L => Staleness.FRESH,
            < 30000L => Staleness.RECENT,
            < 60000L => Staleness.AGING,
            _ => Staleness.STALE
        };
    }

    /// <summary>
    /// Read persisted state from the registry (for instant display on app start before first computation)
    /// </summary>
    public PersistedLayer3State? ReadPersistedState()
    {
        try
        {
            using var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(PERSISTED_STATE_KEY);
            var json = regKey?.GetValue(PERSISTED_STATE_VALUE) as string;
            // A missing key, a missing value or an empty string all mean nothing is persisted. The
            // caller falls back to the live computation.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<PersistedLayer3State>(json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Layer3StateManager: Error reading persisted state");
            return null;
        }
    }

    #endregion

    #region Periodic Updates

    /// <summary>
    /// The timer callback fires on a thread-pool thread. The update runs as fire-and-forget and
    /// catches its own exceptions, so a failed tick never reaches the timer.
    /// </summary>
    private void OnPeriodicUpdate(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Run on background thread
        _ = Task.Run(async () =>
        {
            try
            {
                await UpdateStateAsync(UpdateSource.BACKGROUND_SYNC);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Layer3StateManager: Error in periodic update");
            }
        });
    }

    #endregion

    #region Throttling

    private bool ShouldThrottle(UpdateSource source)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // USER_MANUAL_REFRESH bypasses throttle - always execute immediately
        if (source == UpdateSource.USER_MANUAL_REFRESH)
        {
            return false;
        }

        // Get throttle interval per source
        var throttleInterval = source switch
        {
            UpdateSource.OVERLAY_FOREGROUND => 1000L,
            UpdateSource.DASHBOARD_FOREGROUND => 1000L,
            UpdateSource.APP_SWITCH => 3000L,
            UpdateSource.WIDGET_PERIODIC => 1000L,
            UpdateSource.BACKGROUND_SYNC => 1000L,
            UpdateSource.INITIAL_LOAD => 0L,
            _ => 1000L
        };

        // The lock guards the dictionary because timer ticks and UI triggers check and record from
        // different threads.
        lock (_lastUpdateBySource)
        {
            // The first update from any source is never throttled. INITIAL_LOAD has interval 0, so
            // it never throttles.
            if (_lastUpdateBySource.TryGetValue(source, out var lastUpdate))
            {
                if (now - lastUpdate < throttleInterval)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void RecordUpdate(UpdateSource source)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_lastUpdateBySource)
        {
            _lastUpdateBySource[source] = now;
        }
    }

    #endregion

    #region Persistence

    private void PersistState(UnifiedAssessment assessment)
    {
        try
        {
            // Only the summary fields needed for the startup display are stored, not the full
            // assessment.
            var persisted = new PersistedLayer3State
            {
                SessionTypeName = assessment.SessionType.ToString(),
                SessionTypeColor = RtraConstants.GetSessionTypeColor(assessment.SessionType),
                RiskScore = assessment.ScreenSinkProbability,
                FocusLevel = assessment.FocusLevel,
                Timestamp = assessment.Timestamp
            };

            var json = JsonConvert.SerializeObject(persisted, Formatting.None);
            // CreateSubKey opens the key or creates it under the current user. SetValue overwrites
            // the previous summary on each successful update.
            using var regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(PERSISTED_STATE_KEY);
            regKey!.SetValue(PERSISTED_STATE_VALUE, json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Layer3StateManager: Error persisting state");
        }
    }

    #endregion

    #region Dispose

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            // The timer stops before the semaphore is disposed. A tick already in flight can still
            // reach WaitAsync, and the throw it gets from the disposed semaphore is caught and
            // logged in OnPeriodicUpdate.
            _periodicUpdateTimer?.Stop();
            _periodicUpdateTimer?.Dispose();
            _updateLock.Dispose();
            Log.Information("Layer3StateManager: Disposed");

            // Clear the singleton reference
            lock (_instanceLock)
            {
                if (_instance == this)
                {
                    _instance = null;
                }
            }
        }
    }

    #endregion
}
