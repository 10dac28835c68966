/*
 * Exercises the account side of AppController against the shared StandIns fixture: registration,
 * login and logout, restoring a session at start, membership rechecks, paying for orders and
 * syncing subscription lines. Each test builds its own controller with StandIns.NewController and
 * mostly registers a number from StandIns.NewPhone. Results are read back through the controller,
 * SettingsStore, CredentialStore, SecureProfileStore, or plain HTTP calls to the fixture's
 * BaseUrl. The Collection attribute puts these tests in one xUnit collection with ConnectionTests,
 * so tests of the two classes do not run in parallel.
 */
using System.Net.Http.Headers;
using SyleVia.Models;
using SyleVia.Services;
using SyleVia.UI;
using ZXing;

namespace SyleVia.Tests;

[Collection(nameof(StandIns))]
public sealed class AccountTests
{
    private readonly StandIns _standIns;

    /// <summary>
    /// The fixture is kept for its BaseUrl and for RevokeAsync and PayAsync, which change the
    /// fixture's state from outside the controller.
    /// </summary>
    public AccountTests(StandIns standIns) => _standIns = standIns;

    [Fact]
    public async Task RegisterStartsTheTrialAndKeepsTheTokenEncrypted()
    {
        await using var controller = StandIns.NewController();
        var phone = StandIns.NewPhone();

        // The spaces around the number are expected to be trimmed, because the next assertion
        // compares the account with the bare number.
        await controller.RegisterAsync(" " + phone + " ", "secret-1");

        Assert.Equal(phone, controller.User?.Account);
        Assert.True(controller.Trial.Active);
        Assert.True(controller.HasNetworkAccess);
        Assert.False(controller.HasActiveMembership);
        // The onboarding flag is checked by reloading settings from disk, so it must have been
        // saved, not just set in memory.
        Assert.True((await SettingsStore.LoadAsync()).HasCompletedOnboarding);
        var token = CredentialStore.ReadToken();
        Assert.False(string.IsNullOrEmpty(token));
        // The token must not appear as UTF-8 text anywhere in session.dat, so it has to be stored
        // in some other form than plain text.
        var stored = File.ReadAllBytes(Path.Combine(SettingsStore.DataDirectory, "session.dat"));
        Assert.DoesNotContain(token!, System.Text.Encoding.UTF8.GetString(stored));

        // A second controller registering the same number is expected to get an ApiException with
        // status 409.
        var again = await Assert.ThrowsAsync<ApiException>(() => StandIns.NewController().RegisterAsync(phone, "other"));
        Assert.Equal(409, again.StatusCode);
    }

    [Fact]
    public async Task RegistrationNeedsAMainlandPhoneNumber()
    {
        await using var controller = StandIns.NewController();

        // An e-mail address is expected to be refused with InvalidOperationException rather than
        // ApiException, leaving the controller unauthenticated and the trial's phone count at 0.
        await Assert.ThrowsAsync<InvalidOperationException>(() => controller.RegisterAsync("user@example.com", "secret"));

        Assert.False(controller.IsAuthenticated);
        Assert.Equal(0, controller.Trial.RegisteredPhoneCount);
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordAndLogoutRevokesTheToken()
    {
        var phone = StandIns.NewPhone();
        // One controller creates the account and a separate controller does the logins below.
        await StandIns.NewController().RegisterAsync(phone, "secret-2");
        await using var controller = StandIns.NewController();

        var refused = await Assert.ThrowsAsync<ApiException>(() => controller.LoginAsync(phone, "wrong"));
        // The tuple checks the status code and the error message text together.
        Assert.Equal((401, "账号或密码错误"), (refused.StatusCode, refused.Message));

        await controller.LoginAsync(phone, "secret-2");
        Assert.True(controller.IsAuthenticated);
        // The token is captured before logout so the direct request below can show the server no
        // longer accepts it.
        var token = CredentialStore.ReadToken();

        await controller.LogoutAsync();

        Assert.False(controller.IsAuthenticated);
        Assert.Null(CredentialStore.ReadToken());
        // Logout is also expected to empty the subscription list.
        Assert.Empty(controller.Settings.Subscriptions);
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // This request skips the controller and sends the old token as a Bearer header; a 401
        // shows the token was revoked on the server, not only deleted locally.
        Assert.Equal(401, (int)(await client.GetAsync(_standIns.BaseUrl + "/api/v1/me")).StatusCode);
    }

    [Fact]
    public async Task SessionIsRestoredAtStartAndARevokedTokenIsCleared()
    {
        var phone = StandIns.NewPhone();
        await StandIns.NewController().RegisterAsync(phone, "secret-3");

        // 离线启动：取不到套餐也照常初始化，登录凭证留到联网后再恢复。
        Environment.SetEnvironmentVariable("DRARETIX_API_BASE_URL", $"http://127.0.0.1:{StandIns.FreePort()}/api/v1");
        // The base URL variable points at a port from FreePort while this controller is
        // constructed, and is set back to the fixture before InitializeAsync; the test expects
        // that start-up to finish without throwing and without restoring the login.
        await using (var offline = new AppController(new AppSettings()))
        {
            Environment.SetEnvironmentVariable("DRARETIX_API_BASE_URL", _standIns.BaseUrl + "/api/v1");
            await offline.InitializeAsync();
            Assert.False(offline.IsAuthenticated);
        }

        await using var restarted = new AppController(new AppSettings());
        // A fresh controller is expected to restore the account from the stored token and load 4
        // plans.
        await restarted.InitializeAsync();
        Assert.Equal(phone, restarted.User?.Account);
        Assert.Equal(4, restarted.Plans.Count);

        // The token is revoked on the server only; the next start must notice, drop the login and
        // delete the stored token.
        await _standIns.RevokeAsync(CredentialStore.ReadToken());
        await using var revoked = new AppController(new AppSettings());
        await revoked.InitializeAsync();

        Assert.False(revoked.IsAuthenticated);
        Assert.Null(CredentialStore.ReadToken());
    }

    [Fact]
    public async Task MembershipRecheckLogsOutWhenTheServerRevokedTheToken()
    {
        await using var controller = StandIns.NewController();
        await controller.RegisterAsync(StandIns.NewPhone(), "secret-7");
        // While the token is valid a recheck keeps the login.
        await controller.RevalidateMembershipAsync();
        Assert.True(controller.IsAuthenticated);

        await _standIns.RevokeAsync(CredentialStore.ReadToken());

        // After server-side revocation the recheck is expected to throw ApiException and also log
        // out locally, deleting the stored token.
        await Assert.ThrowsAsync<ApiException>(controller.RevalidateMembershipAsync);
        Assert.False(controller.IsAuthenticated);
        Assert.Null(CredentialStore.ReadToken());
    }

    [Fact]
    public async Task WechatOrderShowsAReadableQrCodeAndAppliesTheMembershipOncePaid()
    {
        await using var controller = StandIns.NewController();
        await controller.RegisterAsync(StandIns.NewPhone(), "secret-4");
        // Single throws unless exactly one plan has the id quarter.
        var plan = controller.Plans.Single(x => x.Id == "quarter");

        var order = await controller.CreateOrderAsync(plan, "wechat");
        // The order's QR SVG is rendered to a 320-pixel bitmap and decoded with ZXing; the decoded
        // text must equal the order's PaymentUrl.
        using var qr = QrSvgRenderer.Render(await controller.GetCurrentOrderQrAsync(), 320);
        Assert.Equal(order.PaymentUrl, new BarcodeReader().Decode(qr)?.Text);
        // Before payment the order status parses as Pending and no membership is active.
        Assert.Equal(PaymentState.Pending, PaymentStatus.Parse((await controller.RefreshOrderAsync()).Status));
        Assert.False(controller.HasActiveMembership);

        // The fixture marks the order paid; RefreshOrderAsync is then expected to report Paid and
        // apply the membership.
        await _standIns.PayAsync(order.OrderNo);
        var paid = await controller.RefreshOrderAsync();

        Assert.Equal(PaymentState.Paid, PaymentStatus.Parse(paid.Status));
        Assert.True(controller.HasActiveMembership);
        Assert.Equal("quarter", controller.User?.Membership?.PlanId);
        // A quarter plan is expected to expire 90 days after today, compared as a yyyy-MM-dd
        // string.
        Assert.Equal(DateTime.Today.AddDays(90).ToString("yyyy-MM-dd"), controller.User?.Membership?.ExpiresAt);
    }

    [Fact]
    public async Task ProfileRefreshPicksUpAMembershipPaidElsewhere()
    {
        await using var controller = StandIns.NewController();
        await controller.RegisterAsync(StandIns.NewPhone(), "secret-5");
        // Single on Lifetime requires exactly one lifetime plan in the list.
        var order = await controller.CreateOrderAsync(controller.Plans.Single(x => x.Lifetime), "alipay");
        Assert.StartsWith(_standIns.BaseUrl + "/pay/", order.PaymentUrl);
        await _standIns.PayAsync(order.OrderNo);

        // Only the profile is refreshed here, never the order, so the membership must come from
        // RefreshUserAsync alone.
        await controller.RefreshUserAsync();

        Assert.True(controller.HasActiveMembership);
        Assert.True(controller.User?.Membership?.Lifetime);
    }

    [Fact]
    public async Task SyncLinesStoresTheSubscriptionAndListsNodesWithTheirMetadata()
    {
        // Automatic sync is off, so registering adds no subscription and SyncLinesAsync is the
        // only thing that can add one.
        await using var controller = StandIns.NewController(new AppSettings { AutoSyncOfficialSubscription = false });
        await controller.RegisterAsync(StandIns.NewPhone(), "secret-6");
        Assert.Empty(controller.Settings.Subscriptions);

        await controller.SyncLinesAsync();

        var profile = Assert.Single(controller.Settings.Subscriptions);
        Assert.True(profile.IsOfficial);
        Assert.Equal(profile.Id, controller.Settings.ActiveSubscriptionId);
        Assert.Equal(4, profile.NodeCount);
        // The node name is readable through SecureProfileStore but absent from the raw file, so
        // the profile is stored in another form than plain text on disk.
        Assert.Contains("日本东京01", await SecureProfileStore.ReadAsync(profile.Id));
        Assert.DoesNotContain("日本东京01", File.ReadAllText(SecureProfileStore.GetPath(profile.Id)));
        // Nodes are expected in the subscription's order, with the first carrying its region text.
        Assert.Equal(new[] { "日本东京01", "美国俄勒冈01", "香港01", "新加坡01" }, controller.Nodes.Select(x => x.Name));
        Assert.Equal("日本 · 东京", controller.Nodes[0].Region);
    }

    [Fact]
    public async Task SyncAllLinesFromTheTrayUpdatesEveryProfile()
    {
        await using var controller = StandIns.NewController();
        await controller.RegisterAsync(StandIns.NewPhone(), "secret-8");
        var profile = Assert.Single(controller.Settings.Subscriptions);
        // The timestamp is cleared so the check below shows UpdateAllSubscriptionsAsync set it
        // again.
        profile.LastUpdatedAt = null;

        await controller.UpdateAllSubscriptionsAsync();

        Assert.NotNull(profile.LastUpdatedAt);
        Assert.Equal(4, profile.NodeCount);
    }

    [Fact]
    public async Task NetworkCheckProbesTheConfiguredAddress()
    {
        await using var controller = StandIns.NewController();

        // Default settings are used, so the probe goes to whatever address they configure.
        Assert.True(await controller.TestInternetAsync());
    }
}
