using System.Text.RegularExpressions;

namespace SyleVia.Services;

/// <summary>代理端口归属规则。只有来源于本机环回端点时才能被视为官方本地端口。</summary>
public static class ProxyEndpointRules
{
    /// <summary>
    /// Unanchored, so every loopback endpoint inside a longer string is found; up to five digits
    /// may match, hence the range check.
    /// </summary>
    private static readonly Regex LoopbackEndpoint = new(
        "(?:127\\.0\\.0\\.1|localhost|\\[::1\\]):(?<port>\\d{1,5})",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static IReadOnlyList<int> GetLoopbackPorts(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        var ports = new List<int>();
        foreach (Match match in LoopbackEndpoint.Matches(value))
        {
            // Drops port 0 and values such as 99999.
            if (int.TryParse(match.Groups["port"].Value, out var port) && port is > 0 and <= 65_535)
            {
                ports.Add(port);
            }
        }

        return ports;
    }

    public static bool ContainsLoopbackPort(string? value, int expectedPort)
        => GetLoopbackPorts(value).Contains(expectedPort);
}
