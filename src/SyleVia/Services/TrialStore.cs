/*
 * Keeps a per-machine trial record in the common application data folder, encrypted with DPAPI at
 * machine scope and tied to the current device id. At most three phone hashes may register, and
 * the first successful authentication starts a 30-minute trial window. Both status-returning calls
 * hold one lock, load the record, advance the last-seen time, try to save and then derive a
 * status. A clock moved back, an unreadable record or a failed save each leave the trial inactive.
 */
using SyleVia.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyleVia.Services;

/// <summary>
/// 本机试用记录只绑定当前电脑。试用账号没有独立服务端授权凭证，
/// 因此这里不能作为远程授权边界；它只负责防止删除程序目录后立刻获得新试用。
/// </summary>
public static class TrialStore
{
    private const int MaximumRegisteredPhones = 3;
    /// <summary>
    /// Serializes each load-modify-save within this process so that concurrent calls do not
    /// overwrite one another's updates.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyleVia/Trial/v1");
    private static readonly TimeSpan TrialDuration = TimeSpan.FromMinutes(30);

    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SyleVia");

    private static string RecordPath => Path.Combine(DataDirectory, "trial-license.dat");

    /// <summary>
    /// Throws only when the phone is new and three hashes are already stored; a phone already on
    /// the list always passes. Nothing is saved here.
    /// </summary>
    public static void EnsureRegistrationAllowed(string phone)
    {
        lock (Gate)
        {
            var record = Load();
            var phoneHash = HashPhone(phone);
            if (!record.RegisteredPhoneHashes.Contains(phoneHash, StringComparer.Ordinal)
                && record.RegisteredPhoneHashes.Count >= MaximumRegisteredPhones)
            {
                throw new InvalidOperationException("这台电脑最多只能注册3个手机号码。");
            }
        }
    }

    public static TrialStatus RecordSuccessfulAuthentication(string phone, bool newlyRegistered)
    {
        lock (Gate)
        {
            var record = Load();
            var now = DateTimeOffset.UtcNow;
            // Only new registrations add a hash. The cap is checked again because the lock was
            // released after EnsureRegistrationAllowed.
            if (newlyRegistered)
            {
                var phoneHash = HashPhone(phone);
                if (!record.RegisteredPhoneHashes.Contains(phoneHash, StringComparer.Ordinal))
                {
                    if (record.RegisteredPhoneHashes.Count >= MaximumRegisteredPhones)
                    {
                        throw new InvalidOperationException("这台电脑最多只能注册3个手机号码。");
                    }
                    record.RegisteredPhoneHashes.Add(phoneHash);
                }
            }
            // The window is set once; later logins, including those with other phones, keep the
            // existing start and expiry.
            if (!record.StartedAtUtc.HasValue || !record.ExpiresAtUtc.HasValue)
            {
                record.StartedAtUtc = now;
                record.ExpiresAtUtc = now.Add(TrialDuration);
            }
            UpdateClockState(record, now);
            // A failed save flags only this returned status, so a trial that was never persisted
            // is not reported as active. The flag itself is not stored.
            if (!TrySave(record))
            {
                record.ClockRollbackDetected = true;
            }
            return ToStatus(record, now);
        }
    }

    public static TrialStatus GetStatus()
    {
        lock (Gate)
        {
            var record = Load();
            var now = DateTimeOffset.UtcNow;
            UpdateClockState(record, now);
            if (!TrySave(record)) record.ClockRollbackDetected = true;
            return ToStatus(record, now);
        }
    }

    private static void UpdateClockState(TrialRecord record, DateTimeOffset now)
    {
        // 系统时间被显著回退会使到期判断失真，只要发现就持久锁定试用。
        if (record.LastSeenUtc.HasValue && now < record.LastSeenUtc.Value.AddMinutes(-2))
        {
            // Two minutes of slack absorbs small clock corrections. With last seen at 10:00, a
            // current time of 09:59 passes, while 09:57 locks the trial.
            record.ClockRollbackDetected = true;
        }
        // LastSeenUtc only moves forward, so a rolled-back clock is compared against the latest
        // time ever seen.
        if (!record.LastSeenUtc.HasValue || now > record.LastSeenUtc.Value)
        {
            record.LastSeenUtc = now;
        }
    }

    private static TrialStatus ToStatus(TrialRecord record, DateTimeOffset now)
    {
        // The rollback flag zeroes the remaining time even when expiry is still ahead, and a time
        // past expiry is clamped to zero rather than going negative.
        var started = record.StartedAtUtc.HasValue && record.ExpiresAtUtc.HasValue;
        var remaining = started && !record.ClockRollbackDetected
            ? record.ExpiresAtUtc!.Value - now
            : TimeSpan.Zero;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        return new TrialStatus
        {
            Started = started,
            Active = started && !record.ClockRollbackDetected && remaining > TimeSpan.Zero,
            StartedAt = record.StartedAtUtc,
            ExpiresAt = record.ExpiresAtUtc,
            Remaining = remaining,
            RegisteredPhoneCount = record.RegisteredPhoneHashes.Count
        };
    }

    private static TrialRecord Load()
    {
        try
        {
            // A missing file, or a record whose device id differs, yields a fresh record with no
            // trial started.
            if (!File.Exists(RecordPath)) return NewRecord();
            var encrypted = File.ReadAllBytes(RecordPath);
            var json = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.LocalMachine);
            var record = JsonSerializer.Deserialize<TrialRecord>(json);
            if (record is null || !string.Equals(record.DeviceId, DeviceIdentity.Current, StringComparison.Ordinal))
            {
                return NewRecord();
            }
            // JSON with an explicit null list would otherwise overwrite the initializer's empty
            // list.
            record.RegisteredPhoneHashes ??= [];
            return record;
        }
        catch
        {
            // 文件缺失、损坏或复制到另一台电脑都无法解密；保留“记录曾异常”的状态以保证整台电脑只有一次试用。
            return new TrialRecord
            {
                DeviceId = DeviceIdentity.Current,
                StartedAtUtc = DateTimeOffset.UtcNow.Subtract(TrialDuration),
                ExpiresAtUtc = DateTimeOffset.UtcNow,
                LastSeenUtc = DateTimeOffset.UtcNow,
                ClockRollbackDetected = true
            };
        }
    }

    private static TrialRecord NewRecord() => new() { DeviceId = DeviceIdentity.Current };

    private static void Save(TrialRecord record)
    {
        Directory.CreateDirectory(DataDirectory);
        var json = JsonSerializer.SerializeToUtf8Bytes(record);
        var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.LocalMachine);
        // Written in place rather than through a temp file; any exception reaches TrySave.
        File.WriteAllBytes(RecordPath, encrypted);
    }

    private static bool TrySave(TrialRecord record)
    {
        try
        {
            Save(record);
            return true;
        }
        catch (Exception ex)
        {
            // 试用时间是防止删目录后重开的边界；无法写入时必须闭合风险，
            // 不能吞掉异常后返回一个可能未持久化的“首次试用”状态。
            CrashReporter.Log("保存本机试用记录失败：" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The device id is mixed into the hash, so the same phone hashes differently on different
    /// machines and the record holds no raw number.
    /// </summary>
    private static string HashPhone(string phone)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DeviceIdentity.Current + "|" + phone)));

    /// <summary>
    /// Serialized with default JSON options, so the stored property names are these C# names.
    /// </summary>
    private sealed class TrialRecord
    {
        public string DeviceId { get; set; } = string.Empty;
        public DateTimeOffset? StartedAtUtc { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }
        public DateTimeOffset? LastSeenUtc { get; set; }
        public bool ClockRollbackDetected { get; set; }
        public List<string> RegisteredPhoneHashes { get; set; } = [];
    }
}
