/*
 * Runs the client session for one account: sign-in, membership and trial checks, subscription
 * profiles, node lists and a local proxy core. Login or registration validates the server reply,
 * stores the token and sets User, then RefreshAllAsync pulls the user, plans, nodes and the
 * official subscription. Every network action passes through EnsureNetworkAccessAsync, which
 * re-fetches the user when the last check is older than the validation interval and throws unless
 * HasNetworkAccess holds. When access is lost, RevokeMemberAccessAsync stops the core, deletes
 * official profiles and clears nodes. State changes are announced through StateChanged, and
 * StatusText holds the latest message.
 */
using SyleVia.Models;

namespace SyleVia.Services;

public sealed class AppController : IAsyncDisposable
{
    /// <summary>
    /// EnsureNetworkAccessAsync asks the server again only when this much time has passed since
    /// _lastAccessValidationUtc. Calls made inside the window reuse the last known User.
    /// </summary>
    private static readonly TimeSpan AccessValidationInterval = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Holds the order number that already produced a "paid" notification. Later polls of the same
    /// paid order only update StatusText instead of notifying again.
    /// </summary>
    private string? _notifiedPaidOrderNumber;

    /// <summary>
    /// Locally stored traffic total for the current account and period. It is read and written
    /// through Volatile, reloaded by LoadStoredTrafficUsageAsync and reset to zero on logout.
    /// </summary>
    private long _localTrafficUsedBytes;

    public AppSettings Settings { get; private set; }

    public ApiClient Api { get; }

    public MihomoService Core { get; } = new();

    public AccountUser? User { get; private set; }

    public List<Plan> Plans { get; private set; } = new();

    public List<NodeItem> Nodes { get; private set; } = new();

    public PaymentOrder? CurrentOrder { get; private set; }

    public bool IsAuthenticated => User is not null;

    /// <summary>
    /// Takes the larger of the server and local totals, and clamps negatives to zero. For example,
    /// a server value of 800 MB and a local value of 1.2 GB yield 1.2 GB; a missing membership
    /// counts as zero.
    /// </summary>
    public long EffectiveTrafficUsedBytes =>
        Math.Max(
            Math.Max(0L, User?.Membership?.TrafficUsedBytes ?? 0L),
            Math.Max(0L, Volatile.Read(ref _localTrafficUsedBytes)));

    /// <summary>
    /// A disabled account never counts as active, even when its membership data says it is.
    /// </summary>
    public bool HasActiveMembership =>
        User is { Disabled: false } && IsMembershipCurrentlyActive(User.Membership);

    /// <summary>
    /// Asks TrialStore on every read; the status is not cached here.
    /// </summary>
    public TrialStatus Trial => TrialStore.GetStatus();

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an active trial grants access only when the server also
    /// supplied a subscription URL. A paid membership needs no such URL.
    /// </summary>
    public bool HasNetworkAccess =>
        User is { Disabled: false } &&
        (HasActiveMembership || Trial.Active && !string.IsNullOrWhiteSpace(User.SubscriptionUrl));

    /// <summary>
    /// Overwritten by core log lines, notifications and most operations. The UI shows whichever
    /// message was written last.
    /// </summary>
    public string StatusText { get; private set; } = "准备就绪";

    public event EventHandler? StateChanged;

    public event EventHandler<string>? Notification;

    /// <summary>
    /// Keyed by exact node name; each queue keeps at most five recent samples for the median in
    /// StabilizeLatency. RevokeMemberAccessAsync clears it.
    /// </summary>
    private readonly Dictionary<string, Queue<int>> _latencyHistory = new(StringComparer.Ordinal);

    /// <summary>
    /// MinValue makes the next EnsureNetworkAccessAsync call with refreshFromServer always contact
    /// the server.
    /// </summary>
    private DateTimeOffset _lastAccessValidationUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Allows one traffic refresh at a time; RefreshTrafficUsageAsync uses a zero timeout, so
    /// overlapping calls skip instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _trafficRefreshGate = new(1, 1);

    public AppController(AppSettings settings)
    {
        Settings = settings;
        // The environment variable, or the fixed default, replaces whatever base URL was loaded
        // from settings. SaveSettingsAsync applies the same rule again before every save.
        Settings.ApiBaseUrl = Environment.GetEnvironmentVariable("DRARETIX_API_BASE_URL") ?? "https://api.service.example/api/v1";
        // Uses the token from the credential store, so requests made before any login carry the
        // previous session's token.
        Api = new ApiClient(settings.ApiBaseUrl, CredentialStore.ReadToken());
        // Core log lines replace StatusText without raising StateChanged; only connection changes
        // raise the event.
        Core.LogReceived += (_, message) => StatusText = message;
        Core.ConnectionStateChanged += (_, _) => RaiseStateChanged();
    }

    /// <summary>
    /// Plans are fetched even without a login, and a failure there is only logged. A stored token
    /// is then checked through RefreshUserAsync. A 401 or 403 discards the token and all account
    /// state, while any other failure leaves the token in place for a later retry.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            Plans = await Api.GetPlansAsync();
        }
        catch (Exception ex)
        {
            CrashReporter.Log("加载套餐：" + ex.Message);
        }

        var token = CredentialStore.ReadToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        try
        {
            await RefreshUserAsync();
        }
        catch (ApiException ex) when (ex.StatusCode is 401 or 403)
        {
            CredentialStore.DeleteToken();
            Api.SetToken(null);
            User = null;
            _lastAccessValidationUtc = DateTimeOffset.MinValue;
            Nodes = new List<NodeItem>();
        }
        catch
        {
            // 离线状态下保留 token，稍后重试。
        }
    }

    /// <summary>
    /// The account is trimmed but the password is passed as typed. CompleteAuthentication must
    /// succeed before anything is written locally; a failure in the later sync is logged by
    /// RefreshAfterAuthenticationAsync and does not fail the login.
    /// </summary>
    public async Task LoginAsync(string account, string password)
    {
        var result = await Api.LoginAsync(account.Trim(), password);
        CompleteAuthentication(result);
        RecordLocalTrial(account.Trim(), newlyRegistered: false);
        await MarkOnboardingCompletedAsync();
        await RefreshAfterAuthenticationAsync();
    }

    /// <summary>
    /// The phone format check and the local trial check both run before the server request. A
    /// rejected number therefore never reaches the registration endpoint.
    /// </summary>
    public async Task RegisterAsync(string account, string password)
    {
        var phone = account.Trim();
        if (!BusinessRules.IsMainlandPhone(phone))
        {
            throw new InvalidOperationException("注册账号必须是中国大陆11位手机号码。");
        }

        TrialStore.EnsureRegistrationAllowed(phone);
        var result = await Api.RegisterAsync(phone, password);
        CompleteAuthentication(result);
        RecordLocalTrial(phone, newlyRegistered: true);
        await MarkOnboardingCompletedAsync();
        await RefreshAfterAuthenticationAsync();
    }

    /// <summary>
    /// Saves only when the flag flips, so repeated logins do not rewrite the settings file.
    /// </summary>
    private async Task MarkOnboardingCompletedAsync()
    {
        if (!Settings.HasCompletedOnboarding)
        {
            Settings.HasCompletedOnboarding = true;
            await SettingsStore.SaveAsync(Settings);
        }
    }

    /// <summary>
    /// A failure in trial bookkeeping is logged and swallowed, so a login the server already
    /// accepted is not reported as failed.
    /// </summary>
    private void RecordLocalTrial(string account, bool newlyRegistered)
    {
        try
        {
            TrialStore.RecordSuccessfulAuthentication(account, newlyRegistered);
        }
        catch (Exception ex)
        {
            CrashReporter.Log("更新本机试用状态失败：" + ex.Message);
        }
    }

    /// <summary>
    /// StateChanged is raised even on failure, so the UI still shows the signed-in user after a
    /// partial sync.
    /// </summary>
    private async Task RefreshAfterAuthenticationAsync()
    {
        try
        {
            await RefreshAllAsync();
        }
        catch (Exception ex)
        {
            CrashReporter.Log("登录后同步资料失败：" + ex.Message);
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Checks run in order: token, user data, disabled flag. Nothing is stored until all three
    /// pass, so a rejected reply leaves the previous token and User untouched. Setting the
    /// validation time to now lets an immediate network action skip a second server check.
    /// </summary>
    private void CompleteAuthentication(AuthResult result)
    {
        if (string.IsNullOrWhiteSpace(result.Token))
        {
            // Status 0 does not match the 401/403 filters elsewhere, so this failure is never
            // treated as a revoked session.
            throw new ApiException("登录响应中没有令牌", 0);
        }

        if (result.User is null)
        {
            throw new ApiException("登录响应中没有账号资料", 0);
        }

        if (result.User.Disabled)
        {
            throw new InvalidOperationException("此账号已被停用，请联系管理员。");
        }

        CredentialStore.SaveToken(result.Token);
        Api.SetToken(result.Token);
        User = result.User;
        _lastAccessValidationUtc = DateTimeOffset.UtcNow;
        Notify("登录成功", "欢迎回来，" + User?.Account);
    }

    /// <summary>
    /// Access is revoked first, which stops the core and deletes official profiles, before the
    /// server is told. Local state is cleared whether or not the remote logout succeeds.
    /// </summary>
    public async Task LogoutAsync()
    {
        await RevokeMemberAccessAsync();
        try
        {
            await Api.LogoutAsync();
        }
        catch
        {
            // 即使远程失效失败，本机仍需立刻退出。
        }

        CredentialStore.DeleteToken();
        Api.SetToken(null);
        User = null;
        Volatile.Write(ref _localTrafficUsedBytes, 0);
        _lastAccessValidationUtc = DateTimeOffset.MinValue;
        Nodes = new List<NodeItem>();
        CurrentOrder = null;
        RaiseStateChanged();
    }

    /// <summary>
    /// RefreshUserAsync is not wrapped here, so its exceptions reach the caller. Plan and node
    /// failures are only logged. Subscription sync runs only while access is valid; otherwise
    /// official profiles are removed.
    /// </summary>
    public async Task RefreshAllAsync()
    {
        await RefreshUserAsync();

        try
        {
            Plans = await Api.GetPlansAsync();
        }
        catch (Exception ex)
        {
            CrashReporter.Log("加载套餐：" + ex.Message);
        }

        if (!HasNetworkAccess)
        {
            await RevokeMemberAccessAsync();
        }
        else
        {
            try
            {
                var nodes = await Api.GetNodesAsync();
                // Deduplicates on the trimmed name and keeps the first item, but the stored Name
                // stays untrimmed. For example, "HK 1" followed by " HK 1" leaves only "HK 1".
                Nodes = nodes
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                    .GroupBy(x => x.Name.Trim(), StringComparer.Ordinal)
                    .Select(group => group.First())
                    .ToList();
            }
            catch (Exception ex)
            {
                CrashReporter.Log("加载节点：" + ex.Message);
            }

            // Downloads the official YAML, then reorders Nodes to match the names it contains.
            if (Settings.AutoSyncOfficialSubscription)
            {
                try
                {
                    await EnsureOfficialSubscriptionAsync(true);
                    await ReconcileNodesFromActiveProfileAsync();
                }
                catch (Exception ex)
                {
                    CrashReporter.Log("同步官方线路：" + ex.Message);
                    StatusText = "线路同步暂时失败，可点击“同步线路”重试";
                }
            }
        }

        // The traffic refresh suppresses its own event because StateChanged is raised on the next
        // line anyway.
        await RefreshTrafficUsageAsync(raiseStateChanged: false);
        RaiseStateChanged();
    }

    /// <summary>
    /// Unlike RefreshAllAsync, this path throws when access is missing or no subscription URL
    /// exists. Metadata replaces Nodes only when it is non-empty, and the reconcile step then
    /// aligns the list with the downloaded YAML.
    /// </summary>
    public async Task SyncLinesAsync()
    {
        await EnsureNetworkAccessAsync(refreshFromServer: true);
        if (string.IsNullOrWhiteSpace(User?.SubscriptionUrl))
        {
            throw new InvalidOperationException("账号权限已生效，但服务器尚未下发试用或会员订阅，请联系管理员配置节点。");
        }
        await EnsureOfficialSubscriptionAsync(refresh: true);

        try
        {
            var metadata = await Api.GetNodesAsync();
            if (metadata.Count > 0)
            {
                Nodes = metadata;
            }
        }
        catch (Exception ex)
        {
            // 订阅 YAML 仍然是连接时使用的权威节点来源；不能因为可选元数据端点不可用就阻断同步。
            CrashReporter.Log("同步节点元数据：" + ex.Message);
        }
        await ReconcileNodesFromActiveProfileAsync();
        StatusText = $"线路同步完成，共 {Nodes.Count} 个节点";
        RaiseStateChanged();
    }

    /// <summary>
    /// Rebuilds Nodes in the order and set of names found in the active profile's YAML. Items
    /// already known by name are reused, and unknown names get new items whose Id is their index.
    /// It returns unchanged when there is no active profile, no stored YAML or no names.
    /// </summary>
    private async Task ReconcileNodesFromActiveProfileAsync()
    {
        var activeProfile = Settings.Subscriptions.FirstOrDefault(x => x.Id == Settings.ActiveSubscriptionId);
        if (activeProfile is null)
        {
            return;
        }
        var yaml = await SecureProfileStore.ReadAsync(activeProfile.Id);
        if (string.IsNullOrWhiteSpace(yaml))
        {
            return;
        }

        var names = MihomoService.ExtractNodeNames(yaml);
        if (names.Count == 0)
        {
            return;
        }

        // The duplicate names are removed first because ToDictionary throws on repeated keys.
        var known = Nodes
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .GroupBy(x => x.Name, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToDictionary(x => x.Name, x => x, StringComparer.Ordinal);
        // For example, YAML names [A, B, C] with only B known give [new A with Id 0, existing B,
        // new C with Id 2].
        Nodes = names.Select((name, index) => known.TryGetValue(name, out var existing)
            ? existing
            : new NodeItem { Id = index, Name = name, Region = "订阅节点" }).ToList();
    }

    /// <summary>
    /// Refreshes the validation time, then loads the traffic counter for the period key of the new
    /// user data. Access is then revoked at once if the new data no longer grants it.
    /// </summary>
    public async Task RefreshUserAsync()
    {
        User = await Api.GetMeAsync();
        _lastAccessValidationUtc = DateTimeOffset.UtcNow;
        await LoadStoredTrafficUsageAsync();
        if (!HasNetworkAccess)
        {
            await RevokeMemberAccessAsync();
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// User is assigned before the traffic load in RefreshUserAsync, so a later failure could leave
    /// new data half-applied; restoring previous keeps the last consistent account on non-auth
    /// errors.
    /// </summary>
    public async Task RevalidateMembershipAsync()
    {
        if (User is null)
        {
            return;
        }

        var previous = User;
        try
        {
            await RefreshUserAsync();
        }
        catch (ApiException ex) when (ex.StatusCode is 401 or 403)
        {
            // 远端账号或令牌已经失效时必须立即清理本地连接；其他非账号错误保留现状，避免网络抖动清空资料。
            await LogoutAsync();
            // Rethrowing after logout lets the caller see that the session ended.
            throw;
        }
        catch
        {
            User = previous;
        }
    }

    /// <summary>
    /// Skips when there is no user, the core is stopped, or another refresh holds the gate. The
    /// user is copied to a local first, so a logout during the awaits does not change which account
    /// the total is recorded for.
    /// </summary>
    public async Task RefreshTrafficUsageAsync(bool raiseStateChanged = true)
    {
        var user = User;
        if (user is null || !Core.Running || !await _trafficRefreshGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            var totals = await Core.GetTrafficTotalsAsync(Settings);
            if (totals is null)
            {
                return;
            }

            // Captured before the write so that StateChanged fires only when the effective total
            // actually changed.
            var previous = EffectiveTrafficUsedBytes;
            var stored = await TrafficUsageStore.RecordCoreTotalAsync(
                user.Account,
                TrafficPeriodKey(user),
                totals.Value.TotalBytes);
            Volatile.Write(ref _localTrafficUsedBytes, stored);
            if (raiseStateChanged && previous != EffectiveTrafficUsedBytes)
            {
                RaiseStateChanged();
            }
        }
        finally
        {
            _trafficRefreshGate.Release();
        }
    }

    /// <summary>
    /// Without a user the counter resets to zero; otherwise it takes the stored value for the
    /// current period key.
    /// </summary>
    private async Task LoadStoredTrafficUsageAsync()
    {
        var stored = User is null
            ? 0
            : await TrafficUsageStore.ReadAsync(User.Account, TrafficPeriodKey(User));
        Volatile.Write(ref _localTrafficUsedBytes, stored);
    }

    /// <summary>
    /// Joins plan id, expiry and term type with "|". For example, plan "pro" with no expiry and
    /// Lifetime set gives "pro||lifetime", and a missing membership gives "||term". A renewal that
    /// changes ExpiresAt therefore starts a separate counter.
    /// </summary>
    private static string TrafficPeriodKey(AccountUser user)
    {
        var membership = user.Membership ?? new Membership();
        return string.Join(
            "|",
            membership.PlanId ?? string.Empty,
            membership.ExpiresAt ?? string.Empty,
            membership.Lifetime ? "lifetime" : "term");
    }

    /// <summary>
    /// Acts only while the core runs; a stopped core with no access is left alone without any
    /// notice.
    /// </summary>
    public async Task EnforceLocalMembershipAsync()
    {
        if (!HasNetworkAccess && Core.Running)
        {
            await RevokeMemberAccessAsync();
            Notify("使用权限已失效", "30分钟试用已结束，请开通会员后重新连接。");
        }
    }

    /// <summary>
    /// Stored as CurrentOrder so that later status polls and QR requests know which order to use.
    /// </summary>
    public async Task<PaymentOrder> CreateOrderAsync(Plan plan, string method)
    {
        CurrentOrder = await Api.CreateOrderAsync(plan.Id, method);
        RaiseStateChanged();
        return CurrentOrder;
    }

    /// <summary>
    /// A paid order triggers a full refresh, and a failed refresh still yields a message instead of
    /// an exception. Only the first poll that sees an order as paid sends a notification; later
    /// polls only set StatusText.
    /// </summary>
    public async Task<PaymentOrder> RefreshOrderAsync()
    {
        if (CurrentOrder is null)
        {
            throw new InvalidOperationException("没有当前订单");
        }

        CurrentOrder = await Api.GetOrderAsync(CurrentOrder.OrderNo);
        if (PaymentStatus.Parse(CurrentOrder.Status) == PaymentState.Paid)
        {
            string result;
            try
            {
                await RefreshAllAsync();
                result = HasActiveMembership ? "会员权益已经生效" : "订单已支付，会员权益正在同步，请稍后刷新资料";
            }
            catch (Exception ex)
            {
                CrashReporter.Log("支付成功后同步会员权益失败：" + ex.Message);
                result = "订单已支付，会员权益同步暂时失败，请稍后刷新资料";
            }

            if (!StringComparer.Ordinal.Equals(_notifiedPaidOrderNumber, CurrentOrder.OrderNo))
            {
                _notifiedPaidOrderNumber = CurrentOrder.OrderNo;
                Notify("支付成功", result);
            }
            else
            {
                StatusText = result;
            }
        }
        RaiseStateChanged();
        return CurrentOrder;
    }

    /// <summary>
    /// Returns the raw QR image bytes from the API for the current order.
    /// </summary>
    public async Task<byte[]> GetCurrentOrderQrAsync()
    {
        if (CurrentOrder is null)
        {
            throw new InvalidOperationException("没有当前订单");
        }

        return await Api.GetOrderQrCodeAsync(CurrentOrder.OrderNo);
    }

    /// <summary>
    /// The official profile is created at the front of the list when missing. The active id is set
    /// only when none is chosen, and settings are saved even when refresh is false.
    /// </summary>
    public async Task EnsureOfficialSubscriptionAsync(bool refresh)
    {
        RequireNetworkAccess();
        if (string.IsNullOrWhiteSpace(User?.SubscriptionUrl))
        {
            return;
        }

        var profile = Settings.Subscriptions.FirstOrDefault(x => x.IsOfficial);
        if (profile is null)
        {
            profile = new SubscriptionProfile
            {
                Name = "云帆官方订阅",
                Url = string.Empty,
                Source = "官方自动同步",
                IsOfficial = true
            };
            Settings.Subscriptions.Insert(0, profile);
        }
        else
        {
            // The profile keeps no URL of its own; UpdateSubscriptionAsync reads it from
            // User.SubscriptionUrl on every download.
            profile.Url = string.Empty;
        }

        Settings.ActiveSubscriptionId ??= profile.Id;
        if (refresh)
        {
            await UpdateSubscriptionAsync(profile);
        }

        await SaveSettingsAsync();
    }

    /// <summary>
    /// Official profiles download from the account's URL, and others use their own URL or fall back
    /// to LocalFile when the URL is blank. The YAML must contain at least one node before it is
    /// stored, so an empty or broken download leaves the old copy intact. Errors are recorded in
    /// LastError and saved before the exception is rethrown.
    /// </summary>
    public async Task<string> UpdateSubscriptionAsync(SubscriptionProfile profile)
    {
        if (profile.IsOfficial)
        {
            RequireNetworkAccess();
        }

        try
        {
            var url = profile.IsOfficial ? User?.SubscriptionUrl : profile.Url;
            var yaml = string.IsNullOrWhiteSpace(url)
                ? await File.ReadAllTextAsync(profile.LocalFile ?? throw new InvalidOperationException("订阅没有地址或文件"))
                : await Api.DownloadTextAsync(url);

            var names = MihomoService.ExtractNodeNames(yaml);
            if (names.Count == 0)
            {
                throw new InvalidDataException("没有检测到节点");
            }

            await SecureProfileStore.WriteAsync(profile.Id, yaml);
            profile.NodeCount = names.Count;
            // Local time in a fixed format, stored as text.
            profile.LastUpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            profile.LastError = null;
            await SaveSettingsAsync();
            StatusText = $"{profile.Name} 已同步，共 {names.Count} 个节点";
            RaiseStateChanged();
            return yaml;
        }
        catch (Exception ex)
        {
            profile.LastError = ex.Message;
            await SaveSettingsAsync();
            throw;
        }
    }

    /// <summary>
    /// Every profile is attempted even after a failure; all errors are collected and thrown
    /// together as one message, one line per profile.
    /// </summary>
    public async Task UpdateAllSubscriptionsAsync()
    {
        await EnsureNetworkAccessAsync(refreshFromServer: true);
        var errors = new List<string>();
        foreach (var profile in Settings.Subscriptions)
        {
            try
            {
                await UpdateSubscriptionAsync(profile);
            }
            catch (Exception ex)
            {
                errors.Add($"{profile.Name}：{ex.Message}");
            }
        }

        if (errors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
        }
    }

    /// <summary>
    /// When the active id matches no profile, the official profile is created or refreshed first.
    /// Stored YAML is preferred and a download happens only when none exists. After start, Nodes
    /// follows the YAML order, and the first node is selected if the core reports none active.
    /// </summary>
    public async Task StartCoreAsync()
    {
        RequireNetworkAccess();
        if (Settings.Subscriptions.All(x => x.Id != Settings.ActiveSubscriptionId))
        {
            if (string.IsNullOrWhiteSpace(User?.SubscriptionUrl))
            {
                throw new InvalidOperationException("账号使用权限已生效，但服务器尚未下发可用节点。请点击“同步线路”；仍无法使用时，请联系管理员配置试用或会员订阅。");
            }
            await EnsureOfficialSubscriptionAsync(refresh: true);
        }

        var activeProfile = Settings.Subscriptions.FirstOrDefault(x => x.Id == Settings.ActiveSubscriptionId)
            ?? throw new InvalidOperationException("尚未获取到可用线路，请确认会员状态后重新同步。");

        var yaml = await SecureProfileStore.ReadAsync(activeProfile.Id)
            ?? await UpdateSubscriptionAsync(activeProfile);

        await Core.StartAsync(yaml, Settings);
        await RefreshTrafficUsageAsync(raiseStateChanged: false);
        var names = MihomoService.ExtractNodeNames(yaml);
        // Existing items are matched by exact name here, unlike the trimmed deduplication in
        // RefreshAllAsync.
        Nodes = names.Select((name, index) => Nodes.FirstOrDefault(x => x.Name == name) ?? new NodeItem
        {
            Id = index,
            Name = name,
            Region = "订阅节点"
        }).ToList();
        if (Nodes.Count > 0 && string.IsNullOrWhiteSpace(Core.ActiveNode))
        {
            await Core.SelectNodeAsync(Settings, Nodes[0].Name);
        }
        StatusText = "核心已启动";
        RaiseStateChanged();
    }

    /// <summary>
    /// When connected this only disconnects. Otherwise it checks access, starts the core if needed,
    /// connects and verifies the proxy, trying up to four other nodes before it stops the core and
    /// throws. The system proxy is set only after a node passes verification.
    /// </summary>
    public async Task ToggleConnectionAsync()
    {
        if (Core.Connected)
        {
            await Core.DisconnectAsync();
        }
        else
        {
            await EnsureNetworkAccessAsync(refreshFromServer: true);
            if (!Core.Running)
            {
                await StartCoreAsync();
            }
            await Core.ConnectAsync(Settings);

            StatusText = "正在验证节点联网能力…";
            RaiseStateChanged();
            if (!await Core.VerifyProxyAsync(Settings))
            {
                StatusText = "当前节点不可用，正在自动切换备用节点…";
                RaiseStateChanged();
                if (!await TrySwitchToHealthyNodeAsync())
                {
                    await Core.StopAsync();
                    throw new InvalidOperationException("所有节点均未通过联网验证，系统网络已自动恢复。请稍后重试或联系技术支持。");
                }
            }

            WindowsIntegration.EnsureProxy(Settings.MixedPort);
            await RefreshTrafficUsageAsync(raiseStateChanged: false);
        }
        Notify(Core.Connected ? "连接成功" : "已断开连接", Core.Connected ? $"系统代理端口 {Settings.MixedPort}" : "Windows 系统代理已恢复");
        RaiseStateChanged();
    }

    /// <summary>
    /// Nodes missing from the test result keep their old latency; measured ones go through the
    /// median filter.
    /// </summary>
    public async Task TestNodesAsync()
    {
        await EnsureNetworkAccessAsync(refreshFromServer: true);
        if (!Core.Running)
        {
            await StartCoreAsync();
        }

        var result = await Core.TestLatenciesAsync(Settings);
        foreach (var node in Nodes)
        {
            if (result.TryGetValue(node.Name, out var measured))
            {
                node.Latency = StabilizeLatency(node.Name, measured, node.Latency);
            }
        }

        StatusText = "节点测速完成";
        RaiseStateChanged();
    }

    /// <summary>
    /// Candidates are nodes with a non-negative latency after the median filter, fastest first.
    /// When the core is not connected, the first candidate is accepted without a proxy check,
    /// because there is no live connection to verify.
    /// </summary>
    public async Task SelectBestNodeAsync()
    {
        await EnsureNetworkAccessAsync(refreshFromServer: true);
        if (!Core.Running)
        {
            await StartCoreAsync();
        }

        StatusText = "正在测试并选择延迟最低的可用节点…";
        RaiseStateChanged();
        var result = await Core.TestLatenciesAsync(Settings);
        foreach (var node in Nodes)
        {
            if (result.TryGetValue(node.Name, out var measured))
            {
                node.Latency = StabilizeLatency(node.Name, measured, node.Latency);
            }
        }

        var candidates = Nodes.Where(x => x.Latency >= 0).OrderBy(x => x.Latency).ToArray();
        if (candidates.Length == 0)
        {
            throw new InvalidOperationException("未测得可用节点，请检查本地网络后重试。");
        }

        foreach (var candidate in candidates)
        {
            await Core.SelectNodeAsync(Settings, candidate.Name);
            if (!Core.Connected || await Core.VerifyProxyAsync(Settings))
            {
                StatusText = $"已优选节点：{candidate.Name}（{candidate.Latency} ms）";
                RaiseStateChanged();
                return;
            }
        }

        throw new InvalidOperationException("测速已完成，但节点联网验证均未通过，请稍后重试。");
    }

    public async Task SelectNodeAsync(NodeItem node)
    {
        await EnsureNetworkAccessAsync(refreshFromServer: true);
        if (!Core.Running)
        {
            await StartCoreAsync();
        }

        await Core.SelectNodeAsync(Settings, node.Name);
        StatusText = "已选择节点：" + node.Name;
        RaiseStateChanged();
    }

    /// <summary>
    /// Excludes the active node, sorts unknown (negative) latencies last as int.MaxValue and tries
    /// at most four nodes. Each fresh result is stored raw, without the median history, and a
    /// negative result skips that node.
    /// </summary>
    private async Task<bool> TrySwitchToHealthyNodeAsync()
    {
        var candidates = Nodes
            .Where(x => !string.Equals(x.Name, Core.ActiveNode, StringComparison.Ordinal))
            .OrderBy(x => x.Latency >= 0 ? x.Latency : int.MaxValue)
            .Take(4);
        foreach (var candidate in candidates)
        {
            var latency = await Core.TestOneAsync(Settings, candidate.Name);
            candidate.Latency = latency;
            if (latency < 0)
            {
                continue;
            }

            await Core.SelectNodeAsync(Settings, candidate.Name);
            if (await Core.VerifyProxyAsync(Settings))
            {
                StatusText = "已自动切换到可用节点：" + candidate.Name;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Without access the core is stopped silently. Without a running core or an active node there
    /// is nothing to measure.
    /// </summary>
    public async Task TestActiveNodeAsync()
    {
        if (!HasNetworkAccess)
        {
            if (Core.Running)
            {
                await Core.StopAsync();
            }
            return;
        }

        if (!Core.Running || string.IsNullOrWhiteSpace(Core.ActiveNode))
        {
            return;
        }

        var active = Nodes.FirstOrDefault(x => x.Name == Core.ActiveNode);
        if (active is not null)
        {
            var measured = await Core.TestOneAsync(Settings, active.Name);
            // 单次超时/连接抖动不能把已有的高延迟覆盖成可用数据；
            // 同时也避免第一次怀疑就直接打断当前会话。
            if (active.Latency > 0 && measured > Math.Max(active.Latency * 3, active.Latency + 250))
            {
                var confirm = await Core.TestOneAsync(Settings, active.Name);
                if (confirm >= 0)
                {
                    measured = Math.Min(measured, confirm);
                }
            }
            active.Latency = StabilizeLatency(active.Name, measured, active.Latency);
        }
    }

    /// <summary>
    /// A negative measurement means failure and keeps the previous value without touching history.
    /// Otherwise the sample joins a window of five, and the lower median is returned.
    /// </summary>
    private int StabilizeLatency(string name, int measured, int previous)
    {
        if (measured < 0)
        {
            return previous;
        }

        if (!_latencyHistory.TryGetValue(name, out var history))
        {
            history = new Queue<int>(5);
            _latencyHistory[name] = history;
        }
        history.Enqueue(measured);
        while (history.Count > 5)
        {
            history.Dequeue();
        }

        var values = history.OrderBy(x => x).ToArray();
        // For example, [80, 500, 90] sorts to [80, 90, 500] and index 1 gives 90. Four samples
        // [80, 90, 100, 500] give index (4 - 1) / 2 = 1, which is 90.
        return values[(values.Length - 1) / 2];
    }

    /// <summary>
    /// RefreshUserAsync is not wrapped here, so any exception it throws reaches the caller and the
    /// requested action does not run.
    /// </summary>
    private async Task EnsureNetworkAccessAsync(bool refreshFromServer)
    {
        if (!IsAuthenticated)
        {
            throw new InvalidOperationException("请先登录账号后再使用网络服务。");
        }

        if (refreshFromServer &&
            DateTimeOffset.UtcNow - _lastAccessValidationUtc >= AccessValidationInterval)
        {
            // 远端账号失效或令牌被撤销时必须立即阻断节点下载/连接；
            // 其他网络错误保留上一次确认的账号资料，避免离线误清登录状态。
            await RefreshUserAsync();
        }
        RequireNetworkAccess();
    }

    /// <summary>
    /// The checks are ordered so the caller gets the most specific message: not logged in, then
    /// disabled, then no trial or membership.
    /// </summary>
    private void RequireNetworkAccess()
    {
        if (!IsAuthenticated)
        {
            throw new InvalidOperationException("请先登录账号后再使用网络服务。");
        }
        if (User is { Disabled: true })
        {
            throw new InvalidOperationException("此账号已被停用，请联系管理员。");
        }
        if (!HasNetworkAccess)
        {
            throw new InvalidOperationException("试用或会员权限未生效，请刷新账号资料；仍无法使用时请联系管理员。");
        }
    }

    /// <summary>
    /// A null or inactive membership gives false and a lifetime membership gives true. A blank
    /// expiry gives false; after that a date-only value or any other date/time format is parsed,
    /// and an unparseable value gives false.
    /// </summary>
    private static bool IsMembershipCurrentlyActive(Membership? membership)
    {
        if (membership is null || !membership.Active)
        {
            return false;
        }

        if (membership.Lifetime)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(membership.ExpiresAt))
        {
            return false;
        }

        var value = membership.ExpiresAt.Trim();
        if (DateTime.TryParseExact(
                value,
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var date))
        {
            // 到期当天仍可使用；次日凌晨立刻失效。
            return DateTime.Now < date.Date.AddDays(1);
        }

        // Other formats are compared in UTC, so an offset included in the text is honoured.
        return DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out var expiry)
            && DateTimeOffset.UtcNow < expiry.ToUniversalTime();
    }

    /// <summary>
    /// Stops the core, removes official profiles and their stored YAML, and clears the active id if
    /// it now matches nothing. Nodes and latency history are always cleared, but settings are saved
    /// only when something changed.
    /// </summary>
    private async Task RevokeMemberAccessAsync()
    {
        if (Core.Running)
        {
            await Core.StopAsync();
        }

        var changed = false;
        // ToArray snapshots the matches, because removing items from the list while enumerating it
        // would throw.
        foreach (var profile in Settings.Subscriptions.Where(x => x.IsOfficial).ToArray())
        {
            SecureProfileStore.Delete(profile.Id);
            Settings.Subscriptions.Remove(profile);
            changed = true;
        }

        if (Settings.ActiveSubscriptionId is Guid activeId
            && Settings.Subscriptions.All(x => x.Id != activeId))
        {
            Settings.ActiveSubscriptionId = null;
            changed = true;
        }

        Nodes = new List<NodeItem>();
        _latencyHistory.Clear();
        if (changed)
        {
            await SettingsStore.SaveAsync(Settings);
        }
    }

    /// <summary>
    /// The mode is applied to the core before Settings changes, so a failure there leaves the saved
    /// mode as it was. Any normalized value other than global or direct shows the rule-mode text.
    /// </summary>
    public async Task SetProxyModeAsync(string mode)
    {
        var normalized = MihomoService.NormalizeMode(mode);
        await Core.SetModeAsync(Settings, normalized);
        Settings.ProxyMode = normalized;
        await SaveSettingsAsync();
        StatusText = normalized switch
        {
            "global" => "全局模式：所有流量均通过当前节点",
            "direct" => "直连模式：所有流量均不经过节点",
            _ => "规则模式：国内直连，海外通过当前节点"
        };
        RaiseStateChanged();
    }

    /// <summary>
    /// When connected, only the proxy is checked. Otherwise it sends HEAD probes that bypass any
    /// proxy with a three-second timeout, and any status below 500 counts as online. A ping is the
    /// last resort, and a probe override replaces both the probe list and the ping host.
    /// </summary>
    public async Task<bool> TestInternetAsync()
    {
        if (Core.Connected)
        {
            return await Core.VerifyProxyAsync(Settings);
        }

        string[] probes = WindowsIntegration.ProbeOverride is { } probeOverride ? [probeOverride] : [
            "https://www.msftconnecttest.com/connecttest.txt",
            "https://connectivitycheck.gstatic.com/generate_204"
        ];
        using var handler = new HttpClientHandler
        {
            UseProxy = false,
            CheckCertificateRevocationList = true
        };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3) };
        foreach (var probe in probes)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, probe);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                if ((int)response.StatusCode < 500)
                {
                    return true;
                }
            }
            catch
            {
            }
        }

        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // new Uri throws when the override is not an absolute URI; the catch then reports the
            // network as offline.
            var reply = await ping.SendPingAsync(WindowsIntegration.ProbeOverride is { } probe ? new Uri(probe).Host : "1.1.1.1", 2500);
            return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Marks the startup preference as configured, pushes the base URL to the API client and
    /// applies the Windows startup choice before writing the file.
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        Settings.ApiBaseUrl = Environment.GetEnvironmentVariable("DRARETIX_API_BASE_URL") ?? "https://api.service.example/api/v1";
        Settings.StartupPreferenceConfigured = true;
        Api.SetBaseUrl(Settings.ApiBaseUrl);
        WindowsIntegration.SetStartWithWindows(Settings.StartWithWindows);
        await SettingsStore.SaveAsync(Settings);
    }

    /// <summary>
    /// The core is disposed first, then the API client and the semaphore.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Core.DisposeAsync();
        Api.Dispose();
        _trafficRefreshGate.Dispose();
    }

    /// <summary>
    /// StatusText is always updated, but the event fires only when notifications are enabled, with
    /// title and message separated by a newline.
    /// </summary>
    private void Notify(string title, string message)
    {
        StatusText = message;
        if (Settings.ShowNotifications)
        {
            Notification?.Invoke(this, title + "\n" + message);
        }
        RaiseStateChanged();
    }

    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
}
