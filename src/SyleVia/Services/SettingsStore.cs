/*
 * Loads, saves, exports and imports application settings as indented JSON under a data directory
 * that an environment variable can override. Load, save and import each pass the settings through
 * Normalize. Normalize pins the API base URL, resets invalid ports, drops non-official
 * subscriptions along with their stored profiles, and blanks subscription URLs. Saving writes a
 * temp file and then moves it into place. A load that fails keeps a timestamped copy of the bad
 * file and returns defaults.
 */
using SyleVia.Models;
using System.Text.Json;

namespace SyleVia.Services;

public static class SettingsStore
{
    /// <summary>
    /// Resolved once when the type initializes, so changing the variable later in the process has
    /// no effect.
    /// </summary>
    public static string DataDirectory { get; } =
        Environment.GetEnvironmentVariable("DRARETIX_DATA_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleVia");

    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public static string LogsDirectory => Path.Combine(DataDirectory, "logs");
    public static string ProfilesDirectory => Path.Combine(DataDirectory, "profiles");
    public static string CoreDirectory => Path.Combine(DataDirectory, "core");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static async Task<AppSettings> LoadAsync()
    {
        EnsureDirectories();
        // A missing file is not an error; a fresh AppSettings is returned without going through
        // Normalize.
        if (!File.Exists(SettingsPath)) return new AppSettings();
        try
        {
            using var stream = File.OpenRead(SettingsPath);
            var settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, Json) ?? new AppSettings();
            Normalize(settings);
            return settings;
        }
        catch (Exception ex)
        {
            // Any parse or read failure lands here. The bad file itself stays in place until the
            // next SaveAsync replaces it.
            File.Copy(SettingsPath, SettingsPath + ".broken-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true);
            CrashReporter.Log("设置文件损坏，已恢复默认值：" + ex.Message);
            return new AppSettings();
        }
    }

    public static async Task SaveAsync(AppSettings settings)
    {
        EnsureDirectories();
        Normalize(settings);
        var temporary = SettingsPath + ".tmp";
        using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, settings, Json);
        }
        File.Move(temporary, SettingsPath, true);
    }

    public static async Task ExportAsync(AppSettings settings, string destination)
    {
        // Only these fields are copied, so subscriptions, the active profile and every other
        // setting are left out of the export. StartupPreferenceConfigured is always written as
        // true.
        var sanitized = new AppSettings
        {
            MixedPort = settings.MixedPort,
            SocksPort = settings.SocksPort,
            ControllerPort = settings.ControllerPort,
            ProxyMode = settings.ProxyMode,
            StartWithWindows = settings.StartWithWindows,
            StartupPreferenceConfigured = true,
            MinimizeToTray = settings.MinimizeToTray,
            ShowNotifications = settings.ShowNotifications,
            AutoSyncOfficialSubscription = settings.AutoSyncOfficialSubscription
        };
        await File.WriteAllTextAsync(destination, JsonSerializer.Serialize(sanitized, Json));
    }

    public static async Task<AppSettings> ImportAsync(string source)
    {
        var json = await File.ReadAllTextAsync(source);
        var imported = JsonSerializer.Deserialize<AppSettings>(json, Json) ?? throw new InvalidDataException("无法读取设置文件");
        // Forced to true whatever the file says, matching what ExportAsync writes.
        imported.StartupPreferenceConfigured = true;
        Normalize(imported);
        await SaveAsync(imported);
        return imported;
    }

    private static void Normalize(AppSettings settings)
    {
        settings.ApiBaseUrl = "https://service.example/api/v1";
        settings.ProxyMode = MihomoService.NormalizeMode(settings.ProxyMode);
        settings.MixedPort = ValidPort(settings.MixedPort, 7890);
        settings.SocksPort = ValidPort(settings.SocksPort, 7891);
        settings.ControllerPort = ValidPort(settings.ControllerPort, 9090);

        // 自定义订阅属于易失效、可复制来源的高风险内容，导入配置不得恢复或激活它们。
        foreach (var profile in settings.Subscriptions.Where(p => !p.IsOfficial).ToArray())
        {
            // Removing entries inside the loop is possible because it walks a ToArray snapshot.
            // The subscription's encrypted and legacy profile files are deleted as well.
            SecureProfileStore.Delete(profile.Id);
            settings.Subscriptions.Remove(profile);
        }

        // The remaining official subscriptions lose their URLs on every normalize, so the URLs are
        // never written to settings.json.
        foreach (var profile in settings.Subscriptions)
        {
            profile.Url = string.Empty;
        }

        // If the active id no longer matches a subscription, it falls back to the first one left,
        // or to null when none remain. A null id is left as is.
        if (settings.ActiveSubscriptionId is { } activeProfileId
            && settings.Subscriptions.All(p => p.Id != activeProfileId))
        {
            settings.ActiveSubscriptionId = settings.Subscriptions.FirstOrDefault()?.Id;
        }
    }

    /// <summary>
    /// Ports below 1024 or above 65535 fall back to the default; for example, a MixedPort of 80
    /// becomes 7890.
    /// </summary>
    private static int ValidPort(int value, int fallback) => value is >= 1024 and <= 65535 ? value : fallback;

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(ProfilesDirectory);
        Directory.CreateDirectory(CoreDirectory);
    }
}
