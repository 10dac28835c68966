using SyleVia.Models;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using YamlDotNet.RepresentationModel;

namespace SyleVia.Services;

/// <summary>本机 mihomo 内核：写入配置、启动进程，并通过其 REST 控制接口选择节点、切换模式、测速与统计流量。</summary>
public sealed class MihomoService : IAsyncDisposable
{
    private const string DefaultProbeUrl = "https://www.gstatic.com/generate_204";
    private static readonly HttpClient Controller = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };
    private Process? _process;
    private IReadOnlyList<string> _nodeNames = [];

    public event EventHandler<string>? LogReceived;

    public event EventHandler? ConnectionStateChanged;

    public bool Running => _process is { HasExited: false };

    public bool Connected { get; private set; }

    public string ActiveNode { get; private set; } = string.Empty;

    private static string ProbeUrl => WindowsIntegration.ProbeOverride ?? DefaultProbeUrl;

    /// <summary>
    /// Returns an empty list for an empty document, a non-mapping root, or a missing or
    /// non-sequence "proxies". Entries without a name are skipped and duplicates are kept.
    /// </summary>
    public static IReadOnlyList<string> ExtractNodeNames(string yaml)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        if (stream.Documents.Count == 0
            || stream.Documents[0].RootNode is not YamlMappingNode root
            || !root.Children.TryGetValue(new YamlScalarNode("proxies"), out var proxies)
            || proxies is not YamlSequenceNode list)
        {
            return [];
        }

        return list.Children.OfType<YamlMappingNode>()
            .Select(proxy => proxy.Children.TryGetValue(new YamlScalarNode("name"), out var name) ? (name as YamlScalarNode)?.Value : null)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .ToList();
    }

    /// <summary>
    /// Trims and lowercases the value. Anything other than global or direct, including null,
    /// becomes "rule", so " Global " becomes "global".
    /// </summary>
    public static string NormalizeMode(string? mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "global" => "global",
        "direct" => "direct",
        _ => "rule"
    };

    public async Task StartAsync(string yaml, AppSettings settings)
    {
        // Stops any previous core, restoring the system proxy if it was connected, before the
        // config file is overwritten.
        await StopAsync();
        SettingsStore.EnsureDirectories();
        var configPath = Path.Combine(SettingsStore.CoreDirectory, "config.yaml");
        File.WriteAllText(configPath, BuildConfig(yaml, settings));
        var executable = Path.Combine(SettingsStore.CoreDirectory, OperatingSystem.IsWindows() ? "mihomo.exe" : "mihomo");
        if (!File.Exists(executable))
        {
            throw new FileNotFoundException("未找到 mihomo 内核，请将其放在：" + executable, executable);
        }

        var process = new Process
        {
            StartInfo = new ProcessStartInfo(executable, $"-d \"{SettingsStore.CoreDirectory}\" -f \"{configPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = SettingsStore.CoreDirectory
            }
        };
        process.OutputDataReceived += OnCoreOutput;
        process.ErrorDataReceived += OnCoreOutput;
        // Handlers are attached before Start and reading begins after it, so no early output line
        // is lost.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _process = process;
        _nodeNames = ExtractNodeNames(yaml);
        ActiveNode = string.Empty;

        // Polls up to 100 times with 150 ms pauses, at least 15 s of waiting. Each request can
        // additionally take up to the 10 s client timeout.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (process.HasExited)
            {
                _process = null;
                var exitCode = process.ExitCode;
                process.Dispose();
                throw new InvalidOperationException($"mihomo 内核启动失败（退出码 {exitCode}），请查看日志。");
            }
            try
            {
                using var _ = await ControllerAsync(settings, HttpMethod.Get, "/version");
                using var global = await ControllerAsync(settings, HttpMethod.Get, "/proxies/GLOBAL");
                // Only a subscription node name is kept. A value such as a built-in target that is
                // not in _nodeNames leaves ActiveNode empty.
                ActiveNode = global.RootElement.TryGetProperty("now", out var now) && _nodeNames.Contains(now.GetString() ?? string.Empty)
                    ? now.GetString()!
                    : string.Empty;
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                await Task.Delay(150);
            }
        }

        // Kills the unresponsive core so no orphan process keeps the ports bound.
        await StopAsync();
        throw new TimeoutException("mihomo 内核控制接口没有响应。");
    }

    public async Task StopAsync()
    {
        // Restores the system proxy before killing the core, so the system is never left pointing
        // at a dead port.
        if (Connected)
        {
            await DisconnectAsync();
        }

        var process = _process;
        _process = null;
        ActiveNode = string.Empty;
        if (process is null)
        {
            return;
        }

        try
        {
            if (!process.HasExited)
            {
                // Waits up to 5 s on a worker thread so the caller's thread is not blocked.
                process.Kill();
                await Task.Run(() => process.WaitForExit(5000));
            }
        }
        catch (InvalidOperationException)
        {
            // 进程已经退出。
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// Only switches the Windows system proxy to the mixed port and raises the event. It does not
    /// check that the core is running.
    /// </summary>
    public Task ConnectAsync(AppSettings settings)
    {
        WindowsIntegration.EnsureProxy(settings.MixedPort);
        Connected = true;
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        WindowsIntegration.RestoreProxy();
        Connected = false;
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public async Task SelectNodeAsync(AppSettings settings, string name)
    {
        using var proxies = await ControllerAsync(settings, HttpMethod.Get, "/proxies");
        foreach (var group in proxies.RootElement.GetProperty("proxies").EnumerateObject())
        {
            // GLOBAL 与订阅里包含该节点的每个手动选择组都切换过去，规则模式与全局模式走同一节点。
            if (group.Value.TryGetProperty("type", out var type) && type.GetString() == "Selector"
                && group.Value.TryGetProperty("all", out var all) && all.EnumerateArray().Any(x => x.GetString() == name))
            {
                (await ControllerAsync(settings, HttpMethod.Put, "/proxies/" + Uri.EscapeDataString(group.Name), new { name })).Dispose();
            }
        }
        ActiveNode = name;
    }

    public async Task SetModeAsync(AppSettings settings, string mode)
    {
        if (Running)
        {
            (await ControllerAsync(settings, new HttpMethod("PATCH"), "/configs", new { mode = NormalizeMode(mode) })).Dispose();
        }
    }

    /// <summary>
    /// Copies the names first so the result indices match even if _nodeNames is replaced during the
    /// tests. All nodes are probed concurrently.
    /// </summary>
    public async Task<Dictionary<string, int>> TestLatenciesAsync(AppSettings settings)
    {
        var names = _nodeNames.ToArray();
        var results = await Task.WhenAll(names.Select(name => TestOneAsync(settings, name)));
        return names.Select((name, index) => (name, index))
            .ToDictionary(x => x.name, x => results[x.index], StringComparer.Ordinal);
    }

    public async Task<int> TestOneAsync(AppSettings settings, string name)
    {
        try
        {
            using var result = await ControllerAsync(settings, HttpMethod.Get,
                $"/proxies/{Uri.EscapeDataString(name)}/delay?timeout=5000&url={Uri.EscapeDataString(ProbeUrl)}");
            // Missing or non-positive delays and transport failures all map to -1.
            return result.RootElement.TryGetProperty("delay", out var delay) && delay.GetInt32() > 0 ? delay.GetInt32() : -1;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return -1;
        }
    }

    public async Task<bool> VerifyProxyAsync(AppSettings settings)
    {
        try
        {
            using var handler = new HttpClientHandler { Proxy = new LoopbackProxy(settings.MixedPort), UseProxy = true };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await client.GetAsync(ProbeUrl, HttpCompletionOption.ResponseHeadersRead);
            // Any response below 500 counts as reachable through the local proxy, including 404.
            return (int)response.StatusCode < 500;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    public async Task<(long UploadBytes, long DownloadBytes, long TotalBytes)?> GetTrafficTotalsAsync(AppSettings settings)
    {
        try
        {
            using var result = await ControllerAsync(settings, HttpMethod.Get, "/connections");
            var upload = result.RootElement.GetProperty("uploadTotal").GetInt64();
            var download = result.RootElement.GetProperty("downloadTotal").GetInt64();
            // If either field is missing, GetProperty throws KeyNotFoundException, which the catch
            // below turns into null.
            return (upload, download, upload + download);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or KeyNotFoundException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// Process output events arrive on background threads, so LogReceived subscribers may need to
    /// marshal to the UI.
    /// </summary>
    private void OnCoreOutput(object sender, DataReceivedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.Data))
        {
            LogReceived?.Invoke(this, e.Data!);
        }
    }

    /// <summary>
    /// Unlike ExtractNodeNames, an empty document or a non-mapping root throws here.
    /// </summary>
    private static string BuildConfig(string yaml, AppSettings settings)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        var root = (YamlMappingNode)stream.Documents[0].RootNode;
        // Removes the subscription's own listeners, UI and secret. ControllerAsync sends no
        // authorization, so a secret would make every controller call fail.
        foreach (var key in new[] { "port", "redir-port", "tproxy-port", "external-ui", "secret" })
        {
            root.Children.Remove(new YamlScalarNode(key));
        }
        root.Children[new YamlScalarNode("mixed-port")] = new YamlScalarNode(settings.MixedPort.ToString());
        root.Children[new YamlScalarNode("socks-port")] = new YamlScalarNode(settings.SocksPort.ToString());
        root.Children[new YamlScalarNode("allow-lan")] = new YamlScalarNode("false");
        root.Children[new YamlScalarNode("mode")] = new YamlScalarNode(NormalizeMode(settings.ProxyMode));
        // Binds the controller to loopback only.
        root.Children[new YamlScalarNode("external-controller")] = new YamlScalarNode("127.0.0.1:" + settings.ControllerPort);
        using var writer = new StringWriter();
        stream.Save(writer, assignAnchors: false);
        return writer.ToString();
    }

    private static async Task<JsonDocument> ControllerAsync(AppSettings settings, HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, $"http://127.0.0.1:{settings.ControllerPort}{path}");
        if (body is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        using var response = await Controller.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"mihomo 控制接口返回 {(int)response.StatusCode}：{text}");
        }
        // Empty replies, such as those from PUT or PATCH, parse as an empty object so every caller
        // can dispose a document uniformly.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }

    /// <summary>始终经由本机混合端口的代理；Mono 的 WebProxy 会绕过环回地址，这里明确不绕过。</summary>
    private sealed class LoopbackProxy : IWebProxy
    {
        private readonly Uri _proxy;

        public LoopbackProxy(int port) => _proxy = new Uri($"http://127.0.0.1:{port}/");

        public ICredentials? Credentials { get; set; }

        public Uri GetProxy(Uri destination) => _proxy;

        public bool IsBypassed(Uri host) => false;
    }
}
