namespace lannotix.client.windows.Models;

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
