namespace lannotix.client.windows.Models
{
    /// <summary>
    /// Representa o tipo de impacto de um app
    /// </summary>
    public enum ImpactType
    {
        Unknown = 0,
        Positive = 1,   // Util (verde)
        Negative = 2,   // Noise (vermelho)
        Neutral = 3     // Neutro (cinza)
    }

    /// <summary>
    /// Converte FocusImpact para ImpactType (usado na UI WPF)
    /// </summary>
    public static class ImpactTypeExtensions
    {
        public static ImpactType FromFocusImpact(this Rtra.FocusImpact impact)
        {
            // Any FocusImpact value not listed, including values added later, maps to Unknown
            // instead of throwing.
            return impact switch
            {
                Rtra.FocusImpact.FocusPositive => ImpactType.Positive,
                Rtra.FocusImpact.FocusNegative => ImpactType.Negative,
                Rtra.FocusImpact.FocusNeutral => ImpactType.Neutral,
                _ => ImpactType.Unknown
            };
        }
    }
}
