using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace SyleVia.Services;

/// <summary>当前电脑的稳定标识：优先使用 Windows 的 MachineGuid，取不到时退回计算机名。</summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Computed once per process. It is a 64-character uppercase hex SHA-256 hash, so the raw
    /// MachineGuid is never exposed.
    /// </summary>
    public static string Current { get; } = Compute();

    private static string Compute()
    {
        string? machineGuid = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // 无权读取注册表时使用计算机名。
        }

        var source = string.IsNullOrWhiteSpace(machineGuid) ? Environment.MachineName : machineGuid;
        // The fixed prefix keeps this hash distinct from other hashes of the same source value.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SyleVia/Device/" + source)));
    }
}
