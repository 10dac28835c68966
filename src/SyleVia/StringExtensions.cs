/*
 * Ordinal forwards to the two-argument Replace, which already compares ordinally and
 * case-sensitively; any other comparison throws NotSupportedException.
 */
namespace SyleVia;

internal static class StringExtensions
{
    /// <summary>.NET Framework 没有带 StringComparison 的 Replace，这里只支持 MainForm 用到的序号比较。</summary>
    public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
    {
        if (comparison != StringComparison.Ordinal) throw new NotSupportedException(comparison.ToString());
        return value.Replace(oldValue, newValue);
    }
}
