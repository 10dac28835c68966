/*
 * Checks the file-backed stores directly, without AppController: saving, loading, exporting and
 * importing settings, local traffic totals across core restarts, and the percentage text shown for
 * traffic. The constructor calls TestData.Use() for every test, and the export test also uses its
 * return value as the folder for the export file.
 */
using SyleVia.Models;
using SyleVia.Services;

namespace SyleVia.Tests;

public sealed class LocalStoreTests
{
    public LocalStoreTests() => TestData.Use();

    [Fact]
    public async Task SettingsAreSavedAndLoadedWithPortsAndModeNormalised()
    {
        var official = new SubscriptionProfile { Name = "官方", IsOfficial = true, Url = "https://secret.example/sub" };
        // The ports mix a low port, one above 65535 and a normal one, the mode is upper case, and
        // the active id is a new Guid that matches no subscription.
        await SettingsStore.SaveAsync(new AppSettings
        {
            MixedPort = 80,
            SocksPort = 70000,
            ControllerPort = 19090,
            ProxyMode = "GLOBAL",
            MinimizeToTray = false,
            Subscriptions = [official],
            ActiveSubscriptionId = Guid.NewGuid()
        });

        var loaded = await SettingsStore.LoadAsync();

        // 80 and 70000 come back as 7890 and 7891, 19090 is kept, and the mode comes back lower
        // case.
        Assert.Equal((7890, 7891, 19090), (loaded.MixedPort, loaded.SocksPort, loaded.ControllerPort));
        Assert.Equal("global", loaded.ProxyMode);
        Assert.False(loaded.MinimizeToTray);
        // The official subscription comes back with an empty Url, so its Url is not kept in saved
        // settings.
        Assert.Equal(string.Empty, Assert.Single(loaded.Subscriptions).Url);
        // The unmatched active id is replaced with the official subscription's id.
        Assert.Equal(official.Id, loaded.ActiveSubscriptionId);
    }

    [Fact]
    public async Task ExportKeepsOnlyPreferencesAndImportDropsCustomSubscriptions()
    {
        var custom = new SubscriptionProfile { Name = "自定义", Url = "https://copy.example/sub" };
        // The profile content is stored first so the end of the test can show it was removed.
        await SecureProfileStore.WriteAsync(custom.Id, "proxies: []");
        var settings = new AppSettings { MixedPort = 17890, ProxyMode = "direct", Subscriptions = [custom], ActiveSubscriptionId = custom.Id };
        var file = Path.Combine(TestData.Use(), "export.json");

        await SettingsStore.ExportAsync(settings, file);
        // The export must not contain the custom subscription's URL.
        Assert.DoesNotContain("copy.example", File.ReadAllText(file));

        // The custom subscription and active id are put back into the exported JSON; the Replace
        // only works if the export contains exactly "Subscriptions": [] with that spacing.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"Subscriptions\": []",
            $"\"Subscriptions\": [{{ \"Id\": \"{custom.Id}\", \"Name\": \"自定义\", \"Url\": \"https://copy.example/sub\" }}], \"ActiveSubscriptionId\": \"{custom.Id}\""));
        var imported = await SettingsStore.ImportAsync(file);

        // Import drops custom subscriptions and the active id, keeps the port and mode, marks the
        // startup preference as configured, and saves the result, as the reload at the end shows.
        Assert.Empty(imported.Subscriptions);
        Assert.Null(imported.ActiveSubscriptionId);
        Assert.Equal((17890, "direct"), (imported.MixedPort, imported.ProxyMode));
        Assert.True(imported.StartupPreferenceConfigured);
        Assert.Null(await SecureProfileStore.ReadAsync(custom.Id));
        Assert.Equal(17890, (await SettingsStore.LoadAsync()).MixedPort);
    }

    [Fact]
    public async Task LocalTrafficKeepsGrowingAcrossCoreRestarts()
    {
        var account = "13800000000";
        // The stored total follows the core's counter: 100, then 250 adds 150, then 40 is below
        // the last 250 and is taken as a restart, giving 250 + 40 = 290.
        Assert.Equal(100, await TrafficUsageStore.RecordCoreTotalAsync(account, "plan|term", 100));
        Assert.Equal(250, await TrafficUsageStore.RecordCoreTotalAsync(account, "plan|term", 250));
        // 内核重启后计数从零开始。
        Assert.Equal(290, await TrafficUsageStore.RecordCoreTotalAsync(account, "plan|term", 40));
        Assert.Equal(290, await TrafficUsageStore.ReadAsync(account, "plan|term"));
        // A different plan key for the same account starts from 0.
        Assert.Equal(0, await TrafficUsageStore.ReadAsync(account, "other|term"));
    }

    [Fact]
    public void TrafficPercentageFollowsTheWebsiteRounding()
    {
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // With a second argument of 0 the text is 0% even for 0.5; 0.004 is above zero but under
        // 1% so it shows <1%; 0.555 is 55.5 and rounds to 56%; 1.7 is capped at 100%.
        Assert.Equal("0%", TrafficDisplayFormatter.Percentage(0.5, 0, invariant));
        Assert.Equal("<1%", TrafficDisplayFormatter.Percentage(0.004, 10, invariant));
        Assert.Equal("56%", TrafficDisplayFormatter.Percentage(0.555, 10, invariant));
        Assert.Equal("100%", TrafficDisplayFormatter.Percentage(1.7, 10, invariant));
    }
}
