/*
 * Runs the stub API server as a child process on a fresh loopback port and puts the mihomo stub
 * files in the core directory. It also points the API and probe environment variables at the stub.
 * The constructor blocks until the stub answers its probe URL, so tests in the collection start
 * against a listening server. Dispose kills the process if it is still running.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SyleVia.Models;
using SyleVia.Services;

namespace SyleVia.Tests;

/// <summary>测试自己启动与停止的服务端替身（stubs/ApiServer），并把程序的两个环境设置指向它。</summary>
public sealed class StandIns : IDisposable
{
    private readonly Process _apiServer;

    public StandIns()
    {
        // Must run before SettingsStore is first touched, since its static constructor fixes the
        // data directory.
        TestData.Use();
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}";
        // Output and error are redirected and drained below with BeginOutputReadLine and
        // BeginErrorReadLine, so full pipes cannot stall the stub.
        _apiServer = Process.Start(new ProcessStartInfo("dotnet", $"\"{StubPath("ApiServer", "ApiServer.dll")}\" --urls {BaseUrl}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // 把 mihomo 替身放到 MihomoService 查找内核的位置。
        SettingsStore.EnsureDirectories();
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(StubPath("Mihomo", "mihomo"))!))
        {
            File.Copy(file, Path.Combine(SettingsStore.CoreDirectory, Path.GetFileName(file)), true);
        }
        _apiServer.BeginOutputReadLine();
        _apiServer.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("DRARETIX_API_BASE_URL", BaseUrl + "/api/v1");
        Environment.SetEnvironmentVariable("DRARETIX_PROBE_URL", BaseUrl + "/generate_204");
        using var client = new HttpClient();
        // Polls every 100 ms. Connection failures are ignored for the first 200 attempts (about 20
        // seconds); after that the HttpRequestException escapes and the fixture fails.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (client.GetAsync(BaseUrl + "/generate_204").GetAwaiter().GetResult().IsSuccessStatusCode) break;
            }
            catch (HttpRequestException) when (attempt < 200)
            {
            }
            Thread.Sleep(100);
        }
    }

    public string BaseUrl { get; }

    /// <summary>一台新电脑上的新控制器：没有试用记录、没有登录凭证。</summary>
    public static AppController NewController(AppSettings? settings = null)
    {
        TestData.NewComputer();
        CredentialStore.DeleteToken();
        return new AppController(settings ?? new AppSettings());
    }

    private static readonly Random Random = new();
    private static readonly HashSet<int> GivenPorts = [];

    /// <summary>
    /// Random.Next excludes its upper bound, so this yields an 11-digit number from 13910000000 to
    /// 13999999998.
    /// </summary>
    public static string NewPhone() => "139" + Random.Next(10_000_000, 99_999_999);

    /// <summary>测试自己的支付调用：替身只在这里把订单标为已支付。</summary>
    public async Task PayAsync(string orderNo)
    {
        using var client = new HttpClient();
        (await client.PostAsync($"{BaseUrl}/testing/orders/{orderNo}/pay", null)).EnsureSuccessStatusCode();
    }

    /// <summary>在服务端撤销令牌，就像它在另一处被退出登录。</summary>
    public async Task RevokeAsync(string? token)
    {
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        (await client.PostAsync(BaseUrl + "/api/v1/auth/logout", null)).EnsureSuccessStatusCode();
    }

    public static string StubPath(string project, string file)
    {
        var testDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // For a base directory such as …/SyleVia.Tests/bin/Debug/net10.0, the parent's name is
        // Debug, so stubs come from the same build configuration.
        var configuration = Path.GetFileName(Path.GetDirectoryName(testDirectory))!;
        var root = new DirectoryInfo(testDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "SyleVia.slnx"))) root = root.Parent!;
        return Path.Combine(root.FullName, "stubs", project, "bin", configuration, "net10.0", file);
    }

    /// <summary>一个空闲的环回端口，本次测试中不会重复发出。</summary>
    public static int FreePort()
    {
        while (true)
        {
            // Port 0 lets the OS choose a free port. The listener stops at once, and GivenPorts
            // makes the loop retry rather than hand out a number twice.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            if (GivenPorts.Add(port)) return port;
        }
    }

    public void Dispose()
    {
        if (!_apiServer.HasExited) _apiServer.Kill();
        _apiServer.Dispose();
    }
}

/// <summary>
/// Tests marked with this collection share one StandIns instance, so the stub starts once for all
/// of them.
/// </summary>
[CollectionDefinition(nameof(StandIns))]
public sealed class StandInsCollection : ICollectionFixture<StandIns>
{
}
