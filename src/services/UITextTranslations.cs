namespace lannotix.client.windows.Services
{
    /// <summary>One built-in UI text in English, Spanish and Portuguese.</summary>
    public record UITextTranslations(string En, string Es, string Pt);
}
