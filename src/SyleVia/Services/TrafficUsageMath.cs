/*
 * Adds the growth of the core's running byte counter to a local total. When the counter drops, its
 * whole new value counts as growth since a reset. For example, local 500, last core 300 and
 * current 100 give (600, 100), and the sum saturates at long.MaxValue.
 */
namespace SyleVia.Services;

/// <summary>
/// Mihomo 的核心累计计数会在内核重启后归零。只在这里做单调累加，
/// 可以让本机流量在重启后继续增长，且永不持久化进订阅账户。
/// </summary>
public static class TrafficUsageMath
{
    public static (long LocalTotalBytes, long LastCoreTotalBytes) Accumulate(long localTotalBytes, long lastCoreTotalBytes, long currentCoreTotalBytes)
    {
        var localBase = Math.Max(0, localTotalBytes);
        var previousCore = Math.Max(0, lastCoreTotalBytes);
        var current = Math.Clamp(currentCoreTotalBytes, 0, 1L << 50);
        var delta = current >= previousCore ? current - previousCore : current;
        var updated = delta <= 0 ? localBase : localBase > long.MaxValue - delta ? long.MaxValue : localBase + delta;
        return (updated, current);
    }
}
