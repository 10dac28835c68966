/*
 * One subscription entry; each new instance draws a fresh Guid, which a stored Id assigned through
 * the setter then replaces.
 */
namespace SyleVia.Models;

public sealed class SubscriptionProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public bool IsOfficial { get; set; }
    public string? LocalFile { get; set; }
    public int NodeCount { get; set; }
    public string? LastUpdatedAt { get; set; }
    public string? LastError { get; set; }
}
