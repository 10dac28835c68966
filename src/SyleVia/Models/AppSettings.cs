/*
 * Mutable settings holder whose initializers supply the defaults: local proxy ports 7890, 7891 and
 * 9090, rule mode, tray minimizing, notifications and official subscription sync on.
 */
namespace SyleVia.Models;

public sealed class AppSettings
{
    public string ApiBaseUrl { get; set; } = string.Empty;
    public bool HasCompletedOnboarding { get; set; }
    public bool AutoSyncOfficialSubscription { get; set; } = true;
    public List<SubscriptionProfile> Subscriptions { get; set; } = [];
    /// <summary>
    /// Null means no subscription is active; nothing in this class ties a non-null value to an
    /// entry in Subscriptions.
    /// </summary>
    public Guid? ActiveSubscriptionId { get; set; }
    public int MixedPort { get; set; } = 7890;
    public int SocksPort { get; set; } = 7891;
    public int ControllerPort { get; set; } = 9090;
    public string ProxyMode { get; set; } = "rule";
    public bool StartWithWindows { get; set; }
    public bool StartupPreferenceConfigured { get; set; }
    public bool MinimizeToTray { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
}
