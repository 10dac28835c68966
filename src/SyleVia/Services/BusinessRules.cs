using System.Text.RegularExpressions;

namespace SyleVia.Services;

/// <summary>
/// Input checks and limit rules shared across the client.
/// </summary>
public static class BusinessRules
{
    /// <summary>
    /// The pattern is anchored at both ends, so 13812345678 matches but 12812345678 and "
    /// 13812345678" do not.
    /// </summary>
    private static readonly Regex MainlandPhone = new("^1[3-9][0-9]{9}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>中国大陆 11 位手机号码：1 开头，第二位为 3–9。</summary>
    public static bool IsMainlandPhone(string? phone) => phone is not null && MainlandPhone.IsMatch(phone);

    /// <summary>会员自身的设备数优先，其次为套餐设备数，都没有时为 1 台。</summary>
    public static int ResolveDeviceLimit(int? planLimit, int? membershipLimit)
        => membershipLimit is > 0 ? membershipLimit.Value : planLimit is > 0 ? planLimit.Value : 1;
}
