using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SyleVia.Services;

/// <summary>Windows 系统代理、开机启动、外部链接与一键网络修复。</summary>
public static class WindowsIntegration
{
    private const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "SyleVia";
    private static readonly object Gate = new();
    /// <summary>
    /// Snapshot of the user's proxy taken before the first takeover. It is null when nothing needs
    /// restoring.
    /// </summary>
    private static (int Enable, string? Server)? _previousProxy;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(nint internet, int option, nint buffer, int length);

    /// <summary>DRARETIX_PROBE_URL：设置后，联网检测、节点验证与测速都只探测这一个地址。</summary>
    public static string? ProbeOverride =>
        Environment.GetEnvironmentVariable("DRARETIX_PROBE_URL") is { Length: > 0 } url ? url : null;

    /// <summary>
    /// Skips writing when the proxy is already enabled and points at this port on loopback.
    /// </summary>
    public static void EnsureProxy(int port)
    {
        lock (Gate)
        {
            using var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey);
            var enabled = key.GetValue("ProxyEnable") is int value ? value : 0;
            var server = key.GetValue("ProxyServer") as string;
            if (enabled == 1 && ProxyEndpointRules.ContainsLoopbackPort(server, port))
            {
                return;
            }

            // Only the first snapshot is kept, so repeated calls never record this app's own proxy
            // as the "previous" one.
            _previousProxy ??= (enabled, server);
            key.SetValue("ProxyServer", "127.0.0.1:" + port, RegistryValueKind.String);
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        }
        // Called outside the lock so the WinINet notification does not hold up other registry
        // work.
        NotifyProxyChanged();
    }

    /// <summary>断开时恢复接管前的系统代理；没有记录时关闭系统代理。</summary>
    public static void RestoreProxy()
    {
        lock (Gate)
        {
            using var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey);
            // A previous snapshot with an empty server is treated like no snapshot, and the proxy
            // is simply disabled.
            if (_previousProxy is { Server: { Length: > 0 } server } previous)
            {
                key.SetValue("ProxyServer", server, RegistryValueKind.String);
                key.SetValue("ProxyEnable", previous.Enable, RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            }
            _previousProxy = null;
        }
        NotifyProxyChanged();
    }

    public static void SetStartWithWindows(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            // The --background argument is passed on logon launches.
            key.SetValue(RunValueName, $"\"{Application.ExecutablePath}\" --background", RegistryValueKind.String);
        }
        else if (key.GetValue(RunValueName) is not null)
        {
            key.DeleteValue(RunValueName, false);
        }
    }

    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            CrashReporter.Log("打开链接失败：" + url + "：" + ex.Message);
            MessageBox.Show("无法打开浏览器，请手动访问：\r\n" + url, "打开链接", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Only absolute http or https links are opened. Anything else is silently ignored.
    /// </summary>
    public static void OpenPaymentUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            OpenUrl(uri.AbsoluteUri);
        }
    }

    public static async Task<NetworkRepairResult> RepairSystemNetworkAsync()
    {
        var result = new NetworkRepairResult();
        try
        {
            lock (Gate)
            {
                using var key = Registry.CurrentUser.CreateSubKey(InternetSettingsKey);
                var server = key.GetValue("ProxyServer") as string;
                // Any loopback entry counts as stale, whatever its port, including this app's own
                // port while connected.
                var stale = ProxyEndpointRules.GetLoopbackPorts(server);
                if (stale.Count > 0)
                {
                    key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                    key.DeleteValue("ProxyServer", false);
                    // The snapshot is dropped, so a later RestoreProxy only disables the proxy.
                    _previousProxy = null;
                    result.Steps.Add("已清理失效的本地代理：" + server);
                }
                else
                {
                    result.Steps.Add("未发现失效的本地代理");
                }
            }
            NotifyProxyChanged();
        }
        catch (Exception ex)
        {
            result.Steps.Add("清理本地代理失败：" + ex.Message);
        }

        // These steps run even if clearing the proxy failed, and each outcome is added to the step
        // list.
        result.Steps.Add(await ResetNetworkStackAsync());
        result.InternetAvailable = await ProbeInternetAsync();
        result.Steps.Add(result.InternetAvailable ? "网络检测：连接正常" : "网络检测：仍无法访问互联网");
        return result;
    }

    private static async Task<string> ResetNetworkStackAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "刷新 DNS、重置 WinHTTP 与 Winsock 失败：仅能在 Windows 上执行";
        }

        try
        {
            // 三条命令合并为一次管理员授权。
            using var process = Process.Start(new ProcessStartInfo("cmd.exe", "/c ipconfig /flushdns & netsh winhttp reset proxy & netsh winsock reset")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process is null) return "刷新 DNS、重置 WinHTTP 与 Winsock 失败：无法启动命令";
            // If the command is still running after 60 s, reading ExitCode throws and the catch
            // reports the failure. Declining the elevation prompt also lands in the catch.
            await Task.Run(() => process.WaitForExit(60_000));
            return process.ExitCode == 0
                ? "已刷新 DNS、重置 WinHTTP 与 Winsock（重启电脑后 Winsock 重置完全生效）"
                : $"刷新 DNS、重置 WinHTTP 与 Winsock 失败：退出码 {process.ExitCode}";
        }
        catch (Exception ex)
        {
            return "刷新 DNS、重置 WinHTTP 与 Winsock 失败：" + ex.Message;
        }
    }

    private static async Task<bool> ProbeInternetAsync()
    {
        // Bypasses any proxy so the check measures the direct connection.
        using var handler = new HttpClientHandler { UseProxy = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        try
        {
            using var response = await client.GetAsync(ProbeOverride ?? "https://www.msftconnecttest.com/connecttest.txt", HttpCompletionOption.ResponseHeadersRead);
            // Any answer below 500 counts as online, for example 404.
            return (int)response.StatusCode < 500;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    private static void NotifyProxyChanged()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            InternetSetOption(0, 39, 0, 0); // INTERNET_OPTION_SETTINGS_CHANGED
            InternetSetOption(0, 37, 0, 0); // INTERNET_OPTION_REFRESH
        }
        catch
        {
            // 通知失败时新设置会在浏览器下次读取时生效。
        }
    }
}

/// <summary>
/// Outcome of RepairSystemNetworkAsync. Steps are kept in the order they were performed.
/// </summary>
public sealed class NetworkRepairResult
{
    public bool InternetAvailable { get; set; }

    public List<string> Steps { get; } = [];

    public string ToDisplayText() => string.Join(Environment.NewLine, Steps);
}
