/*
 * Turns a used-traffic ratio into a percentage label. Nothing used shows 0% and under 1% shows
 * <1%. Otherwise the clamped ratio is rounded half away from zero, so 0.125 becomes 13%.
 */
namespace SyleVia.Services;

/// <summary>界面展示口径与官方网页一致：首页百分比四舍五入取整，不足 1% 的已使用量不显示为 0%。</summary>
public static class TrafficDisplayFormatter
{
    public static string Percentage(double ratio, long usedBytes, System.Globalization.CultureInfo? culture = null)
    {
        if (usedBytes <= 0 || ratio <= 0)
        {
            return "0%";
        }

        if (ratio < 0.01)
        {
            return "<1%";
        }

        var percentage = Math.Round(Math.Clamp(ratio, 0, 1) * 100, MidpointRounding.AwayFromZero);
        return percentage.ToString("0", culture ?? System.Globalization.CultureInfo.CurrentCulture) + "%";
    }
}
