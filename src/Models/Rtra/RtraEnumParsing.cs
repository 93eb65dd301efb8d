namespace lannotix.client.windows.Models.Rtra;

/// <summary>
/// Server strings to enums, case-insensitive and with underscores ignored ("FocusNegative", "focus_negative");
/// null or unknown gives FocusNeutral / ShallowWork.
/// </summary>
public static class RtraEnumParsing
{
    public static FocusImpact ParseFocusImpact(string value) => Parse(value, FocusImpact.FocusNeutral);

    public static SessionType ParseSessionType(string value) => Parse(value, SessionType.ShallowWork);

    private static T Parse<T>(string value, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(value?.Replace("_", ""), true, out var parsed) && Enum.IsDefined(parsed) ? parsed : fallback;
}
