/*
 * Unit tests for helpers that need no fixture or stored data: the phone check and device limit in
 * BusinessRules, payment status parsing, reading node names and modes in MihomoService, and
 * drawing a QR code SVG into a bitmap with QrSvgRenderer.
 */
using SyleVia.Models;
using SyleVia.Services;
using SyleVia.UI;

namespace SyleVia.Tests;

public sealed class RulesTests
{
    /// <summary>
    /// Accepted numbers have 11 digits and start with 13 or 19; a 12 prefix, 10 or 12 digits, a +86
    /// prefix and an e-mail address are rejected.
    /// </summary>
    [Theory]
    [InlineData("13912345678", true)]
    [InlineData("19912345678", true)]
    [InlineData("12912345678", false)]
    [InlineData("1391234567", false)]
    [InlineData("139123456789", false)]
    [InlineData("+8613912345678", false)]
    [InlineData("user@example.com", false)]
    public void OnlyMainlandMobileNumbersCanRegister(string phone, bool expected)
        => Assert.Equal(expected, BusinessRules.IsMainlandPhone(phone));

    [Fact]
    public void DeviceLimitPrefersTheMembershipThenThePlan()
    {
        // The second argument wins when positive (5 over 3), 0 falls back to the first (3), and
        // two nulls give 1.
        Assert.Equal(5, BusinessRules.ResolveDeviceLimit(3, 5));
        Assert.Equal(3, BusinessRules.ResolveDeviceLimit(3, 0));
        Assert.Equal(1, BusinessRules.ResolveDeviceLimit(null, null));
    }

    [Fact]
    public void PaymentStatesAreParsedAndOnlyPendingKeepsPolling()
    {
        // Parsing trims spaces and ignores case, maps the spelling canceled to Cancelled, and
        // treats null as Pending; Pending is not terminal while Expired is.
        Assert.Equal(PaymentState.Paid, PaymentStatus.Parse(" PAID "));
        Assert.Equal(PaymentState.Cancelled, PaymentStatus.Parse("canceled"));
        Assert.Equal(PaymentState.Expired, PaymentStatus.Parse("expired"));
        Assert.Equal(PaymentState.Failed, PaymentStatus.Parse("failed"));
        Assert.Equal(PaymentState.Pending, PaymentStatus.Parse(null));
        Assert.False(PaymentStatus.IsTerminal(PaymentStatus.Parse("pending")));
        Assert.True(PaymentStatus.IsTerminal(PaymentState.Expired));
    }

    [Fact]
    public void NodeNamesAreReadFromTheSubscriptionInOrder()
    {
        // The proxies mix flow and block YAML styles, and the group 节点选择 must not be counted as a
        // node.
        const string yaml = """
            mixed-port: 7890
            proxies:
              - { name: "日本东京01", type: http, server: 127.0.0.1, port: 1 }
              - name: 美国俄勒冈01
                type: http
                server: 127.0.0.1
                port: 2
            proxy-groups:
              - { name: 节点选择, type: select, proxies: [日本东京01, 美国俄勒冈01] }
            """;

        Assert.Equal(new[] { "日本东京01", "美国俄勒冈01" }, MihomoService.ExtractNodeNames(yaml));
        // YAML without a proxies list gives no names.
        Assert.Empty(MihomoService.ExtractNodeNames("mode: rule"));
        // Global is lower-cased, direct is kept, and an unknown mode such as script becomes rule.
        Assert.Equal(("global", "direct", "rule"), (MihomoService.NormalizeMode("Global"), MihomoService.NormalizeMode("direct"), MihomoService.NormalizeMode("script")));
    }

    [Fact]
    public void QrSvgModulesAreDrawnScaledToTheBitmap()
    {
        // A 10 by 10 viewBox drawn at 200 pixels scales by 20, so the black 5 by 5 square covers
        // pixels 0 to 99; (40, 40) falls inside it and (150, 150) on the white background.
        var svg = System.Text.Encoding.UTF8.GetBytes(
            """<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 10 10"><rect x="0" y="0" width="10" height="10" fill="#ffffff"/><rect x="0" y="0" width="5" height="5" fill="#000000"/></svg>""");

        using var bitmap = QrSvgRenderer.Render(svg, 200);

        Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(40, 40).ToArgb());
        Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(150, 150).ToArgb());
        // An svg without a viewBox and a rect without attributes must be refused with
        // InvalidDataException; this call passes only the data, so the size argument takes its
        // default.
        Assert.Throws<InvalidDataException>(() => QrSvgRenderer.Render(System.Text.Encoding.UTF8.GetBytes("<svg><rect/></svg>")));
    }
}
