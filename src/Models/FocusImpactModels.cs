namespace lannotix.client.windows.Models;

/// <summary>
/// Tipo de impacto de una app de distracción en la alerta de foco
/// </summary>
public enum ImpactType
{
    /// <summary>
    /// Unknown is kept apart from Neutral so an app with no classification is not shown as having
    /// no impact.
    /// </summary>
    Positive,
    Negative,
    Neutral,
    Unknown
}

/// <summary>
/// Estado de carga de la sección focus_impact
/// </summary>
public enum FocusImpactStateType
{
    /// <summary>
    /// Empty is separate from Error so a section with no data is not reported as a failure.
    /// </summary>
    Loading,
    Empty,
    Error,
    Success
}

/// <summary>
/// Categoría de una racha para código de colores UI
/// </summary>
public enum StreakCategory
{
    Positive,
    Negative,
    Neutral
}

/// <summary>
/// Período temporal para el reporte de descontrol digital por apps.
/// </summary>
public enum TimeRange
{
    /// <summary>Últimas 24h (1 día)</summary>
    Last1D = 0,
    /// <summary>Últimas 48h (2 días)</summary>
    Last2D = 1,
    /// <summary>Últimas 72h (3 días)</summary>
    Last3D = 2
}
