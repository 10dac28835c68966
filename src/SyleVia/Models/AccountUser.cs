/*
 * Plain data shapes for a sign-in response: an auth result holds a token and an optional user, and
 * that user may hold a membership with plan, expiry text, traffic used and device limit.
 */
namespace SyleVia.Models;

public sealed class AccountUser
{
    public string Account { get; set; } = string.Empty;
    public bool Disabled { get; set; }
    public Membership? Membership { get; set; }
    public string? SubscriptionUrl { get; set; }
}

public sealed class Membership
{
    public bool Active { get; set; }
    public bool Lifetime { get; set; }
    public string? PlanId { get; set; }
    public string? ExpiresAt { get; set; }
    public long TrafficUsedBytes { get; set; }
    public int? DeviceLimit { get; set; }
}

public sealed class AuthResult
{
    public string Token { get; set; } = string.Empty;
    public AccountUser? User { get; set; }
}
