namespace SyleVia.Services;

/// <summary>
/// Exposes the version of the app's own assembly as a three-part string for display.
/// </summary>
public static class AppVersion
{
    public static string Display { get; } = typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
