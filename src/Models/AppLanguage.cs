namespace lannotix.client.windows.Models;

/// <summary>Idiomas soportados por la app</summary>
public enum AppLanguage
{
    /// <summary>
    /// Explicit values keep each language's number fixed if members are reordered.
    /// </summary>
    English = 0,
    Spanish = 1,
    Portuguese = 2
}
