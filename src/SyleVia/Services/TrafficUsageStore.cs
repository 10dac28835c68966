using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyleVia.Services;

/// <summary>保存每台电脑自己的已用流量，避免将个人使用量上报为系统用户总量。</summary>
public static class TrafficUsageStore
{
    /// <summary>
    /// One gate for all operations, so read-modify-write cycles on the file never overlap within
    /// this process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private static string StorePath => Path.Combine(SettingsStore.DataDirectory, "traffic-usage.json");

    public static async Task<long> ReadAsync(string account, string periodKey)
    {
        await Gate.WaitAsync();
        try
        {
            var records = await LoadAsync();
            // Negative stored totals read as 0.
            return records.TryGetValue(Key(account, periodKey), out var record)
                ? Math.Max(0, record.LocalTotalBytes)
                : 0;
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task<long> RecordCoreTotalAsync(string account, string periodKey, long coreTotalBytes)
    {
        await Gate.WaitAsync();
        try
        {
            var records = await LoadAsync();
            var key = Key(account, periodKey);
            if (!records.TryGetValue(key, out var record))
            {
                // The first record for an account and period starts from zero local and zero
                // previous core totals.
                var initial = TrafficUsageMath.Accumulate(0, 0, coreTotalBytes);
                record = new UsageRecord
                {
                    LocalTotalBytes = initial.LocalTotalBytes,
                    LastCoreTotalBytes = initial.LastCoreTotalBytes,
                    UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O")
                };
                records[key] = record;
                // Every update rewrites the whole file, covering all accounts and periods.
                await SaveAsync(records);
                return record.LocalTotalBytes;
            }

            var updated = TrafficUsageMath.Accumulate(record.LocalTotalBytes, record.LastCoreTotalBytes, coreTotalBytes);
            record.LocalTotalBytes = updated.LocalTotalBytes;
            record.LastCoreTotalBytes = updated.LastCoreTotalBytes;
            record.UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O");
            await SaveAsync(records);
            return record.LocalTotalBytes;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<Dictionary<string, UsageRecord>> LoadAsync()
    {
        SettingsStore.EnsureDirectories();
        // A missing or unreadable file yields an empty store, so usage counting restarts at zero
        // instead of failing.
        if (!File.Exists(StorePath)) return new(StringComparer.Ordinal);
        try
        {
            using var stream = File.OpenRead(StorePath);
            var result = await JsonSerializer.DeserializeAsync<Dictionary<string, UsageRecord>>(stream, Json);
            return result ?? new(StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            CrashReporter.Log("读取本机流量记录失败：" + ex.Message);
            return new(StringComparer.Ordinal);
        }
    }

    private static async Task SaveAsync(Dictionary<string, UsageRecord> records)
    {
        var temporary = StorePath + ".tmp";
        using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, records, Json);
        }
        // Replaces the file via a .tmp copy so an interrupted write keeps the previous records.
        File.Move(temporary, StorePath, true);
    }

    /// <summary>
    /// Only the account is trimmed, not periodKey. The result is 64 lowercase hex characters, so
    /// account names are not stored in clear text.
    /// </summary>
    private static string Key(string account, string periodKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.Trim() + "|" + periodKey))).ToLowerInvariant();

    private sealed class UsageRecord
    {
        public long LocalTotalBytes { get; set; }
        public long LastCoreTotalBytes { get; set; }
        public string UpdatedAtUtc { get; set; } = string.Empty;
    }
}
