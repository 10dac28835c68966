/*
 * Checks TrialStore's rules: registering starts a 30-minute trial that admits at most three
 * phones, and a login does not restart an expired trial. A last-seen time in the future locks the
 * trial, and an unreadable record counts as a trial that started and ended.
 */
using SyleVia.Services;

namespace SyleVia.Tests;

public sealed class TrialStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with no trial record on disk.
    /// </summary>
    public TrialStoreTests()
    {
        TestData.Use();
        TestData.NewComputer();
    }

    [Fact]
    public void RegistrationStartsTheTrialAndAFourthPhoneIsRefused()
    {
        foreach (var phone in new[] { "13800000001", "13800000002", "13800000003" })
        {
            TrialStore.EnsureRegistrationAllowed(phone);
            TrialStore.RecordSuccessfulAuthentication(phone, newlyRegistered: true);
        }

        var status = TrialStore.GetStatus();
        Assert.True(status.Active);
        Assert.Equal(3, status.RegisteredPhoneCount);
        Assert.InRange(status.Remaining, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));
        // A phone that is already registered is still accepted once the limit of three is reached.
        TrialStore.EnsureRegistrationAllowed("13800000002");
        Assert.Throws<InvalidOperationException>(() => TrialStore.EnsureRegistrationAllowed("13800000004"));
        Assert.Throws<InvalidOperationException>(() => TrialStore.RecordSuccessfulAuthentication("13800000004", newlyRegistered: true));
    }

    [Fact]
    public void TrialEndsThirtyMinutesAfterItStarted()
    {
        var startedAt = DateTimeOffset.UtcNow.AddMinutes(-31);
        TestData.WriteTrialRecord(startedAt, DateTimeOffset.UtcNow.AddMinutes(-1));

        var status = TrialStore.GetStatus();

        Assert.Equal(startedAt, status.StartedAt);
        Assert.False(status.Active);
        Assert.Equal(TimeSpan.Zero, status.Remaining);
        // 登录不会重新开始试用。
        Assert.False(TrialStore.RecordSuccessfulAuthentication("13800000001", newlyRegistered: false).Active);
    }

    [Fact]
    public void ClockSetBackLocksTheTrialForGood()
    {
        var startedAt = DateTimeOffset.UtcNow.AddMinutes(-5);
        TestData.WriteTrialRecord(startedAt, DateTimeOffset.UtcNow);
        Assert.True(TrialStore.GetStatus().Active);

        // A last-seen time ten minutes ahead of now looks like the clock was set back, so the
        // trial goes inactive; the repeated check shows it stays locked.
        TestData.WriteTrialRecord(startedAt, DateTimeOffset.UtcNow.AddMinutes(10));
        Assert.False(TrialStore.GetStatus().Active);
        Assert.False(TrialStore.GetStatus().Active);
    }

    [Fact]
    public void AnUnreadableRecordCountsAsAnEndedTrial()
    {
        Directory.CreateDirectory(TrialStore.DataDirectory);
        // Plain text that DPAPI cannot unprotect, as a record copied from another computer would
        // be.
        File.WriteAllText(Path.Combine(TrialStore.DataDirectory, "trial-license.dat"), "copied from another computer");

        var status = TrialStore.GetStatus();

        Assert.True(status.Started);
        Assert.False(status.Active);
    }
}
