/*
 * Drives the connection side of AppController against the StandIns fixture: switching the
 * connection on and off, node verification and latency selection, proxy mode changes, the end of
 * the trial, start-with-Windows and network repair. Most tests take a controller from
 * RegisteredControllerAsync, which gives the mixed, SOCKS and controller ports numbers from
 * StandIns.FreePort and registers a new number. CoreAsync reads the core's state as JSON from its
 * controller port, and SystemProxy reads the per-user Internet Settings values that the controller
 * is expected to change.
 */
using System.Text.Json;
using Microsoft.Win32;
using SyleVia.Models;
using SyleVia.Services;

namespace SyleVia.Tests;

[Collection(nameof(StandIns))]
public sealed class ConnectionTests
{
    /// <summary>
    /// Per-user key where Windows keeps the system proxy: ProxyEnable is a DWORD switch and
    /// ProxyServer the host:port string.
    /// </summary>
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>
    /// The fixture is taken but not kept; these tests use only its static helpers.
    /// </summary>
    public ConnectionTests(StandIns standIns) => _ = standIns;

    private static async Task<AppController> RegisteredControllerAsync()
    {
        // Numbers from FreePort replace the default ports for the core's listeners, and CoreAsync
        // reads ControllerPort back from these settings.
        var controller = StandIns.NewController(new AppSettings
        {
            MixedPort = StandIns.FreePort(),
            SocksPort = StandIns.FreePort(),
            ControllerPort = StandIns.FreePort()
        });
        await controller.RegisterAsync(StandIns.NewPhone(), "secret");
        return controller;
    }

    private static async Task<JsonElement> CoreAsync(AppController controller, string path)
    {
        using var client = new HttpClient();
        // Paths such as /proxies/GLOBAL or /configs are read from the core's controller API on the
        // loopback address.
        var json = await client.GetStringAsync($"http://127.0.0.1:{controller.Settings.ControllerPort}{path}");
        return JsonDocument.Parse(json).RootElement;
    }

    private static (object? Enable, object? Server) SystemProxy()
    {
        // CreateSubKey opens the key or creates it, and GetValue gives null for a value that is
        // not there.
        using var key = Registry.CurrentUser.CreateSubKey(InternetSettings);
        return (key.GetValue("ProxyEnable"), key.GetValue("ProxyServer"));
    }

    [Fact]
    public async Task ConnectTurnsTheSystemProxyOnCountsTrafficAndDisconnectRestoresIt()
    {
        // A disabled, non-loopback proxy is seeded first so that the check after disconnecting can
        // show both values restored exactly.
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
        {
            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            key.SetValue("ProxyServer", "proxy.corp.example:8080");
        }
        await using var controller = await RegisteredControllerAsync();

        await controller.ToggleConnectionAsync();

        Assert.True(controller.Core.Running && controller.Core.Connected);
        Assert.Equal("日本东京01", controller.Core.ActiveNode);
        Assert.Equal((1, $"127.0.0.1:{controller.Settings.MixedPort}"), ((int)SystemProxy().Enable!, (string)SystemProxy().Server!));
        // 连接期间的守护：系统代理被别的程序关掉后重新打开。
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings)) key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        // Another program turning the proxy off is simulated; EnsureProxy is called directly and
        // must switch it back to 1.
        WindowsIntegration.EnsureProxy(controller.Settings.MixedPort);
        Assert.Equal(1, (int)SystemProxy().Enable!);
        // Traffic is expected to be above zero right after connecting; one more VerifyProxyAsync
        // followed by RefreshTrafficUsageAsync must raise it further.
        var afterVerification = controller.EffectiveTrafficUsedBytes;
        Assert.True(afterVerification > 0);
        Assert.True(await controller.Core.VerifyProxyAsync(controller.Settings));
        await controller.RefreshTrafficUsageAsync();
        Assert.True(controller.EffectiveTrafficUsedBytes > afterVerification);

        await controller.ToggleConnectionAsync();

        Assert.False(controller.Core.Connected);
        Assert.True(controller.Core.Running);
        // Disconnecting restores the seeded pair (0 and the corporate server) while the core stays
        // running.
        Assert.Equal((0, "proxy.corp.example:8080"), ((int)SystemProxy().Enable!, (string)SystemProxy().Server!));
    }

    [Fact]
    public async Task ANodeThatFailsVerificationIsReplacedByAHealthyOne()
    {
        await using var controller = await RegisteredControllerAsync();
        await controller.StartCoreAsync();
        // 新加坡01 is picked on purpose: the latency test below shows it as the one node with latency
        // -1, and connecting is expected to move to a different node.
        await controller.SelectNodeAsync(controller.Nodes.Single(x => x.Name == "新加坡01"));

        await controller.ToggleConnectionAsync();

        Assert.True(controller.Core.Connected);
        Assert.NotEqual("新加坡01", controller.Core.ActiveNode);
        // The core's 节点选择 group must report the same node the controller shows as active.
        Assert.Equal(controller.Core.ActiveNode, (await CoreAsync(controller, "/proxies/节点选择")).GetProperty("now").GetString());
    }

    [Fact]
    public async Task LatencyTestBestNodeAndAChosenNodeBecomeTheCoresSelection()
    {
        await using var controller = await RegisteredControllerAsync();

        await controller.TestNodesAsync();
        // Every node except 新加坡01 gets a measured latency of 0 or more; -1 marks the failed one.
        Assert.All(controller.Nodes.Where(x => x.Name != "新加坡01"), node => Assert.True(node.Latency >= 0));
        Assert.Equal(-1, controller.Nodes.Single(x => x.Name == "新加坡01").Latency);

        await controller.SelectBestNodeAsync();
        // The best node is the lowest non-negative latency; OrderBy is stable, so on a tie the
        // earlier node in the list wins.
        var best = controller.Nodes.Where(x => x.Latency >= 0).OrderBy(x => x.Latency).First();
        Assert.Equal(best.Name, controller.Core.ActiveNode);

        await controller.SelectNodeAsync(controller.Nodes.Single(x => x.Name == "香港01"));
        // Choosing a node is expected to set both the GLOBAL group and the 节点选择 group in the core.
        Assert.Equal("香港01", (await CoreAsync(controller, "/proxies/GLOBAL")).GetProperty("now").GetString());
        Assert.Equal("香港01", (await CoreAsync(controller, "/proxies/节点选择")).GetProperty("now").GetString());
        Assert.Equal("香港01", controller.Core.ActiveNode);
    }

    [Fact]
    public async Task ModeSwitchedWhileConnectedReachesTheCoreAndIsSaved()
    {
        await using var controller = await RegisteredControllerAsync();
        await controller.ToggleConnectionAsync();

        // The mode is passed in upper case and the core is expected to report it as global.
        await controller.SetProxyModeAsync("GLOBAL");
        Assert.Equal("global", (await CoreAsync(controller, "/configs")).GetProperty("mode").GetString());
        await controller.SetProxyModeAsync("direct");

        Assert.Equal("direct", (await CoreAsync(controller, "/configs")).GetProperty("mode").GetString());
        // The mode is also saved, checked by reloading settings from disk, and the internet stays
        // reachable in direct mode.
        Assert.Equal("direct", (await SettingsStore.LoadAsync()).ProxyMode);
        Assert.True(await controller.TestInternetAsync());
    }

    [Fact]
    public async Task TheTrialsEndStopsTheConnection()
    {
        await using var controller = await RegisteredControllerAsync();
        await controller.ToggleConnectionAsync();
        // While the trial is active, enforcement leaves the connection up.
        await controller.EnforceLocalMembershipAsync();
        Assert.True(controller.Core.Connected);

        // The trial record is rewritten with its first time 31 minutes in the past and its second
        // time now; the next enforcement must treat the trial as over.
        TestData.WriteTrialRecord(DateTimeOffset.UtcNow.AddMinutes(-31), DateTimeOffset.UtcNow);
        await controller.EnforceLocalMembershipAsync();

        // Ending the trial stops the core entirely, turns the system proxy off, empties the
        // subscriptions and makes reconnecting throw InvalidOperationException.
        Assert.False(controller.Core.Running || controller.Core.Connected);
        Assert.Equal(0, (int)SystemProxy().Enable!);
        Assert.Empty(controller.Settings.Subscriptions);
        await Assert.ThrowsAsync<InvalidOperationException>(controller.ToggleConnectionAsync);
    }

    [Fact]
    public async Task StartWithWindowsIsWrittenAndRemoved()
    {
        await using var controller = StandIns.NewController();
        // Reads the SyleVia value under the per-user Run key, which Windows uses for programs
        // started at sign-in.
        static object? RunValue()
        {
            using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return run.GetValue("SyleVia");
        }

        controller.Settings.StartWithWindows = true;
        await controller.SaveSettingsAsync();
        // The command is expected to end with the closing quote of the quoted path followed by
        // --background.
        Assert.EndsWith("\" --background", (string)RunValue()!);

        controller.Settings.StartWithWindows = false;
        await controller.SaveSettingsAsync();
        // Turning the option off must delete the value, not just change it.
        Assert.Null(RunValue());
    }

    [Fact]
    public async Task RepairClearsAStaleLoopbackProxyAndSaysWhichStepFailed()
    {
        // An enabled proxy on a loopback port is seeded so the repair has a stale local proxy to
        // clear.
        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
        {
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            key.SetValue("ProxyServer", "127.0.0.1:7897");
        }

        var result = await WindowsIntegration.RepairSystemNetworkAsync();

        // Repair is expected to report the internet as available, set ProxyEnable to 0 and delete
        // ProxyServer, and list in its text both the cleared proxy and the Winsock step as failed
        // with its reason.
        Assert.True(result.InternetAvailable);
        Assert.Equal((0, null), ((int)SystemProxy().Enable!, SystemProxy().Server));
        Assert.Contains("已清理失效的本地代理：127.0.0.1:7897", result.ToDisplayText());
        Assert.Contains("Winsock 失败：仅能在 Windows 上执行", result.ToDisplayText());
    }
}
