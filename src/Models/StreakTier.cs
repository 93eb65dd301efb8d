namespace lannotix.client.windows.Models;

/// <summary>
/// Tier de racha (7 tiers → 3 categorías UI).
/// </summary>
public enum StreakTier
{
    /// <summary>Racha positiva corta</summary>
    PositiveShort = 0,
    /// <summary>Racha positiva larga</summary>
    PositiveLong = 1,
    /// <summary>Racha neutral corta</summary>
    NeutralShort = 2,
    /// <summary>Racha neutral larga</summary>
    NeutralLong = 3,
    /// <summary>Racha negativa corta</summary>
    NegativeShort = 4,
    /// <summary>Racha negativa larga</summary>
    NegativeLong = 5,
    /// <summary>Racha negativa crítica</summary>
    NegativeCritical = 6
}
