/*
 * Gives each test run its own temporary data directory and lets tests reset or forge this
 * machine's trial record. The assembly attribute runs tests one at a time, since they share this
 * directory, the environment variables and the record.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyleVia.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleVia.Tests;

/// <summary>测试专用的数据目录与本机试用记录。</summary>
public static class TestData
{
    static TestData()
    {
        Environment.SetEnvironmentVariable("DRARETIX_DATA_DIR", Path.Combine(Path.GetTempPath(), "SyleVia.Tests", Guid.NewGuid().ToString("N")));
    }

    /// <summary>在首次使用 SettingsStore 之前调用，把数据目录指向本次测试自己的文件夹。</summary>
    public static string Use() => Environment.GetEnvironmentVariable("DRARETIX_DATA_DIR")!;

    private static string TrialRecordPath => Path.Combine(TrialStore.DataDirectory, "trial-license.dat");

    /// <summary>像一台新电脑那样开始：删除本机试用记录。</summary>
    public static void NewComputer()
    {
        if (File.Exists(TrialRecordPath)) File.Delete(TrialRecordPath);
    }

    /// <summary>写入一份指定时间的试用记录（与 TrialStore 相同的格式和加密方式）。</summary>
    public static void WriteTrialRecord(DateTimeOffset startedAt, DateTimeOffset lastSeen)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            DeviceId = DeviceIdentity.Current,
            StartedAtUtc = startedAt,
            ExpiresAtUtc = startedAt.AddMinutes(30),
            LastSeenUtc = lastSeen,
            ClockRollbackDetected = false,
            RegisteredPhoneHashes = Array.Empty<string>()
        });
        Directory.CreateDirectory(TrialStore.DataDirectory);
        // Encrypted with DPAPI at machine scope, with the given string as extra entropy, so only
        // this Windows machine can unprotect it.
        File.WriteAllBytes(TrialRecordPath, ProtectedData.Protect(json, Encoding.UTF8.GetBytes("SyleVia/Trial/v1"), DataProtectionScope.LocalMachine));
    }
}
