/*
 * Holds one proxy node's display data: numeric Id, name, region and flag text, and its latency.
 */
namespace SyleVia.Models;

public sealed class NodeItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Flag { get; set; } = string.Empty;

    /// <summary>毫秒；-1 表示尚未测速。</summary>
    public int Latency { get; set; } = -1;
}
