/*
 * Snapshot of a trial: started and active flags, optional start and expiry times, remaining time
 * and a phone count.
 */
namespace SyleVia.Models;

public sealed class TrialStatus
{
    public bool Started { get; set; }
    public bool Active { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public TimeSpan Remaining { get; set; }
    public int RegisteredPhoneCount { get; set; }
}
