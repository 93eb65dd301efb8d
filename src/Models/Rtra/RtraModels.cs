namespace lannotix.client.windows.Models.Rtra;

/// <summary>
/// Constantes y enums para el modelo RTRA
/// </summary>
public enum RiskAlert
{
    FOCUS_DECLINING,
    EXTENDED_DISTRACTION,
    RAPID_APP_SWITCHING,
    HIGH_RISK,
    DISTRACTION_ONSET,
    FOCUS_FRAGMENTATION,
    NEAR_SCREENSINK
}

public enum ActionType
{
    NONE,
    VIEW_STATS,
    SUGGEST_BREAK,
    SUGGEST_REFOCUS,
    SUGGEST_SINGLE_TASK
}

/// <summary>
/// Ordered from least to most risk; the bar shows the member name as its level label.
/// </summary>
public enum ProbabilityLevel
{
    LOW,
    MEDIUM,
    HIGH,
    CRITICAL
}

public enum UpdateSource
{
    OVERLAY_FOREGROUND,
    DASHBOARD_FOREGROUND,
    WIDGET_PERIODIC,
    BACKGROUND_SYNC,
    USER_MANUAL_REFRESH,
    INITIAL_LOAD,
    APP_SWITCH
}

public enum NormalizationSensitivity
{
    HIGH,
    MEDIUM,
    LOW
}

public enum Staleness
{
    FRESH,
    RECENT,
    AGING,
    STALE
}

/// <summary>
/// Unlike Staleness, the last step is EXPIRED instead of AGING followed by STALE.
/// </summary>
public enum L2Freshness
{
    FRESH,
    RECENT,
    STALE,
    EXPIRED
}

/// <summary>
/// Ignore is distinct from FocusNeutral: the app is excluded rather than counted as neutral.
/// </summary>
public enum FocusImpact
{
    FocusPositive,
    FocusNeutral,
    FocusNegative,
    Ignore
}

public enum SessionType
{
    DeepWork,
    ShallowWork,
    DispersedMode,
    ScreenSink,
    ScreenFree
}

/// <summary>Tipo de estado de la capa RTRA</summary>
public enum Layer3StateType
{
    /// <summary>Análisis en curso</summary>
    Loading,
    /// <summary>Error recuperable</summary>
    Error,
    /// <summary>RTRA listo con datos</summary>
    Ready
}
