/*
 * Purchasable plan data: a lifetime flag or day count, preformatted price text, traffic in bytes
 * and an optional device limit.
 */
namespace SyleVia.Models;

public sealed class Plan
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Lifetime { get; set; }
    public int DurationDays { get; set; }
    public string PriceText { get; set; } = string.Empty;
    public long TrafficBytes { get; set; }
    public int? DeviceLimit { get; set; }
}
