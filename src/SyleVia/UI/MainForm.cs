/*
 * Implements the main window of a Windows Forms proxy client. It has a sidebar for navigation, a
 * header with account buttons, a content panel that is rebuilt from scratch for every page, and a
 * tray icon whose menu mirrors connection, mode and node state. All work is delegated to
 * AppController. User-triggered async actions go through SafeAsync, which lets only one run at a
 * time and shows any exception in a message box. Controller StateChanged events are debounced by a
 * one-shot timer that rebuilds the current page. Four background timers poll latency, re-apply the
 * system proxy, revalidate membership and refresh traffic, each guarded by its own in-progress
 * flag. Closing either hides the window to the tray or releases the timers, hotkey and tray
 * through DisposeOwnedResources.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyleVia.Models;
using SyleVia.Services;

namespace SyleVia.UI;

/// <summary>
/// Each member touches WinForms controls, so it is meant to run on the UI thread. Cross-thread
/// controller events are marshalled by ScheduleRefresh before anything is touched.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Every page is built in unscaled layout units and then shrunk by this factor in
    /// RefreshCurrentPage. Chrome built directly (header and sidebar) applies the same factor
    /// through Px, so both end up at the same compact size.
    /// </summary>
    private const float CompactScale = 0.70f;
    private const float CompactFontScale = 1f;

    private readonly AppController _controller;
    /// <summary>
    /// Holds exactly one page control at a time. RefreshCurrentPage removes and disposes the old
    /// page before adding the new one.
    /// </summary>
    private readonly Panel _content = new RainbowPanel
    {
        Dock = DockStyle.Fill,
        BackColor = Theme.Background,
        FillColor = Theme.Background,
        GradientColors = null,
        BorderGradientColors = null
    };
    /// <summary>
    /// Keyed by page id ("home", "nodes", ...). RefreshCurrentPage restyles each button here so
    /// that only the one matching _page looks selected.
    /// </summary>
    private readonly Dictionary<string, ModernButton> _navButtons = new();
    /// <summary>
    /// These four maps are keyed by node name and filled by BuildNodesPage. They let the latency
    /// timer and node selection update labels and styles in place without rebuilding the page.
    /// After a page switch they can still point at disposed controls, so every reader checks
    /// IsDisposed first.
    /// </summary>
    private readonly Dictionary<string, Label> _latencyLabels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Label> _latencyQualityLabels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ModernButton> _nodeSelectButtons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RoundedPanel> _nodeCards = new(StringComparer.Ordinal);
    /// <summary>
    /// Assigned once in the constructor. It is hidden and disposed in DisposeOwnedResources.
    /// </summary>
    private readonly NotifyIcon _tray;
    private ContextMenuStrip? _trayMenu;
    private readonly ToolStripMenuItem _trayStatusItem = new();
    private readonly ToolStripMenuItem _trayCurrentNodeItem = new();
    private readonly ToolStripMenuItem _trayConnectionItem = new();
    private readonly ToolStripMenuItem _trayModeItem = new();
    private readonly ToolStripMenuItem _trayRuleModeItem = new();
    private readonly ToolStripMenuItem _trayGlobalModeItem = new();
    private readonly ToolStripMenuItem _trayDirectModeItem = new();
    private readonly ToolStripMenuItem _trayNodesItem = new();
    private readonly ModernButton _loginEntry = StableButton("登录", Theme.Secondary, Theme.Hover, Theme.Border);
    private readonly ModernButton _registerEntry = StableButton("注册", Theme.Primary, Theme.PrimaryHover, Color.FromArgb(126, 126, 126));
    private readonly ModernButton _logoutEntry = StableButton("退出登录", Theme.Secondary, Theme.Hover, Theme.Border);
    private readonly Panel _accountHost = new RainbowPanel
    {
        BackColor = Theme.Surface,
        FillColor = Theme.Surface,
        GradientColors = null,
        BorderGradientColors = null
    };
    private readonly Label _versionLabel = new();
    /// <summary>
    /// This is a 160 ms debounce, not a periodic timer. The Tick handler stops it, so it fires once
    /// per ScheduleRefresh burst.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 160 };
    /// <summary>
    /// Latency is tested every 5 s, the proxy guard runs every 2 s, membership is checked every 30
    /// s and traffic every 5 s. None of these start until OnShown has run controller
    /// initialization.
    /// </summary>
    private readonly System.Windows.Forms.Timer _latencyTimer = new() { Interval = 5000 };
    private readonly System.Windows.Forms.Timer _proxyGuardTimer = new() { Interval = 2000 };
    private readonly System.Windows.Forms.Timer _membershipTimer = new() { Interval = 30000 };
    private readonly System.Windows.Forms.Timer _trafficTimer = new() { Interval = 5000 };
    /// <summary>
    /// Page id chosen by navigation. Any value RefreshCurrentPage does not recognize falls back to
    /// the home page.
    /// </summary>
    private string _page = "home";
    /// <summary>
    /// Makes OnShown's initialization run only once, even if Shown is raised again.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// When set, OnClosing lets the window really close instead of hiding to the tray. It is set by
    /// the tray Exit item and by ExitForUpdate.
    /// </summary>
    private bool _reallyClosing;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked in SafeAsync. Other paths only read it to skip work
    /// while a user action is still awaiting.
    /// </summary>
    private int _operationInProgress;
    private int _latencyInProgress;
    private int _membershipInProgress;
    private int _trafficInProgress;
    /// <summary>
    /// While this is 1, StateChanged events are ignored rather than queued.
    /// RefreshLatencyQuietlyAsync sets it so its own latency test does not rebuild the nodes page.
    /// </summary>
    private int _suppressPageRefresh;
    /// <summary>
    /// Name of the node a UI click is switching to. While it is non-null, the nodes page treats it
    /// as selected ahead of the controller's ActiveNode.
    /// </summary>
    private string? _pendingNodeName;
    /// <summary>
    /// In preview mode the tray icon stays hidden, and OnShown skips the hotkey, controller
    /// initialization, the auth prompt and all timers.
    /// </summary>
    private readonly bool _previewMode;
    /// <summary>
    /// Makes DisposeOwnedResources idempotent, since both OnClosing and Dispose call it.
    /// </summary>
    private bool _ownedResourcesDisposed;

    public MainForm(AppController controller, bool previewMode = false)
    {
        _controller = controller;
        _previewMode = previewMode;
        AutoScaleMode = AutoScaleMode.Font;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Text = "辰星网络助手";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(830, 560);
        MinimumSize = new Size(790, 530);
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.UiFont(9.5f, FontStyle.Bold);
        KeyPreview = true;
        Icon = Theme.AppIcon;
        Theme.EnableDarkTitleBar(this);

        var sidebar = BuildSidebar();
        var topbar = BuildHeader();
        // WinForms docks controls in reverse order of addition. The sidebar, added last, takes the
        // full left height first. The header then docks across the remaining width, and _content
        // fills what is left, so the header sits to the right of the sidebar.
        Controls.Add(_content);
        Controls.Add(topbar);
        Controls.Add(sidebar);
        Theme.ApplyToTree(this);
        // The menu must exist before the NotifyIcon below, which takes it in its initializer.
        _trayMenu = BuildTrayMenu();
        _tray = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Shield,
            Text = "辰星网络助手",
            Visible = !previewMode,
            ContextMenuStrip = _trayMenu
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        // The message is split at its first newline into balloon title and body. "Title\nLine
        // A\nLine B" gives title "Title" and body "Line A\nLine B". A message with no newline gets
        // an empty body.
        _controller.Notification += (_, message) =>
        {
            var parts = message.Split('\n', 2);
            _tray.BalloonTipTitle = parts[0];
            _tray.BalloonTipText = parts.Length > 1 ? parts[1] : string.Empty;
            _tray.ShowBalloonTip(3500);
        };
        // StateChanged may arrive on any thread. ScheduleRefresh marshals it to the UI thread and
        // coalesces bursts into one page rebuild.
        _controller.StateChanged += (_, _) => { if (Volatile.Read(ref _suppressPageRefresh) == 0) ScheduleRefresh(); };
        _refreshTimer.Tick += (_, _) =>
        {
            // Stopping first turns the timer into a one-shot. Without it, the page would be
            // rebuilt every 160 ms.
            _refreshTimer.Stop();
            RefreshCurrentPage();
        };
        _latencyTimer.Tick += async (_, _) => await RefreshLatencyQuietlyAsync();
        // Every 2 s while the core is connected, the guard re-applies the system proxy to the
        // configured mixed port and ignores any failure. If network access has lapsed, it instead
        // starts the controller's membership enforcement without awaiting it.
        _proxyGuardTimer.Tick += (_, _) =>
        {
            if (_controller.Core.Connected)
            {
                if (_controller.HasNetworkAccess)
                {
                    try { WindowsIntegration.EnsureProxy(_controller.Settings.MixedPort); }
                    catch { }
                }
                else
                {
                    _ = _controller.EnforceLocalMembershipAsync();
                }
            }
        };
        _membershipTimer.Tick += async (_, _) => await RevalidateMembershipQuietlyAsync();
        _trafficTimer.Tick += async (_, _) => await RefreshTrafficQuietlyAsync();
        // Initialization waits for Shown so that the window handle exists for hotkey registration
        // and for owning the login dialog.
        Shown += OnShown;
        FormClosing += OnClosing;
    }

    /// <summary>
    /// Builds the tray menu once. Its texts, images and tags are overwritten on every Opening by
    /// RefreshTrayMenu, so the values set here only matter until the first open.
    /// </summary>
    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip
        {
            BackColor = TrayMenuVisuals.Background,
            ForeColor = TrayMenuVisuals.Text,
            Font = Theme.UiFont(9.3f, FontStyle.Bold),
            ImageScalingSize = new Size(20, 20),
            Padding = new Padding(7),
            MinimumSize = new Size(268, 0),
            Renderer = new Windows11TrayMenuRenderer()
        };

        // The tag strings ("status", "meta", "danger", "selected-node") are set next to text and
        // image as per-item style markers, and RefreshTrayMenu rewrites them when state changes.
        ConfigureTrayItem(_trayStatusItem, "未连接", TrayMenuVisuals.Disconnected, "status");
        _trayStatusItem.Font = Theme.UiFont(10f, FontStyle.Bold);
        ConfigureTrayItem(_trayCurrentNodeItem, "当前节点  ·  未选择", TrayMenuVisuals.Node, "meta");
        _trayCurrentNodeItem.Font = Theme.UiFont(8.6f, FontStyle.Bold);

        var open = new ToolStripMenuItem("显示主窗口", TrayMenuVisuals.Home, (_, _) => ShowFromTray());
        ConfigureTrayItem(open);
        ConfigureTrayItem(_trayConnectionItem, "连接网络", TrayMenuVisuals.Power);
        // Runs through SafeAsync, so a click is silently ignored while another user action is
        // still running.
        _trayConnectionItem.Click += async (_, _) => await SafeAsync(_controller.ToggleConnectionAsync);

        ConfigureTrayItem(_trayModeItem, "代理模式  ·  规则模式", TrayMenuVisuals.Mode);
        ConfigureTrayDropDown(_trayModeItem.DropDown);
        ConfigureTrayItem(_trayRuleModeItem, "规则模式（推荐）", TrayMenuVisuals.SelectedNode);
        _trayRuleModeItem.Click += async (_, _) => await SafeAsync(() => _controller.SetProxyModeAsync("rule"));
        ConfigureTrayItem(_trayGlobalModeItem, "全局模式", TrayMenuVisuals.NodeMuted);
        _trayGlobalModeItem.Click += async (_, _) => await SafeAsync(() => _controller.SetProxyModeAsync("global"));
        ConfigureTrayItem(_trayDirectModeItem, "直连模式", TrayMenuVisuals.NodeMuted);
        _trayDirectModeItem.Click += async (_, _) => await SafeAsync(() => _controller.SetProxyModeAsync("direct"));
        _trayModeItem.DropDownItems.AddRange(new ToolStripItem[] { _trayRuleModeItem, _trayGlobalModeItem, _trayDirectModeItem });

        ConfigureTrayItem(_trayNodesItem, "节点选择", TrayMenuVisuals.Nodes);
        // The node submenu is left empty here. RefreshTrayMenu clears and refills it each time the
        // menu opens.
        ConfigureTrayDropDown(_trayNodesItem.DropDown);

        var sync = new ToolStripMenuItem("同步全部线路", TrayMenuVisuals.Sync, async (_, _) => await SafeAsync(_controller.UpdateAllSubscriptionsAsync));
        ConfigureTrayItem(sync);
        // Setting _reallyClosing before Close makes OnClosing dispose resources instead of hiding
        // to the tray.
        var exit = new ToolStripMenuItem("退出辰星网络助手", TrayMenuVisuals.Exit, (_, _) => { _reallyClosing = true; Close(); });
        ConfigureTrayItem(exit, tag: "danger");
        menu.Items.AddRange(new ToolStripItem[]
        {
            _trayStatusItem, _trayCurrentNodeItem, new ToolStripSeparator(), open, _trayConnectionItem,
            _trayModeItem, _trayNodesItem, sync, new ToolStripSeparator(), exit
        });
        // Refreshing on Opening means the menu always shows the state at the moment it is opened,
        // with no need to listen to controller events.
        menu.Opening += (_, _) => RefreshTrayMenu();
        menu.Opened += (_, _) => TrayMenuVisuals.EnableRoundedCorners(menu);
        return menu;
    }

    /// <summary>
    /// A null text or image leaves the item's existing value in place. The tag is always
    /// overwritten, so passing no tag clears a previous marker.
    /// </summary>
    private static void ConfigureTrayItem(ToolStripMenuItem item, string? text = null, Image? image = null, string? tag = null)
    {
        if (text is not null) item.Text = text;
        if (image is not null) item.Image = image;
        item.Tag = tag;
        item.AutoSize = true;
        item.Padding = new Padding(8, 4, 8, 4);
        item.Margin = new Padding(0, 1, 0, 1);
        item.ImageScaling = ToolStripItemImageScaling.None;
    }

    private static void ConfigureTrayDropDown(ToolStripDropDown dropDown)
    {
        dropDown.BackColor = TrayMenuVisuals.Background;
        dropDown.ForeColor = TrayMenuVisuals.Text;
        dropDown.Font = Theme.UiFont(9.1f, FontStyle.Bold);
        dropDown.Padding = new Padding(7);
        dropDown.MinimumSize = new Size(250, 0);
        dropDown.Renderer = new Windows11TrayMenuRenderer();
        dropDown.Opened += (_, _) => TrayMenuVisuals.EnableRoundedCorners(dropDown);
    }

    /// <summary>
    /// Reads connection state, active node, mode and node list straight from the controller, then
    /// rewrites every dynamic item. Node entries are rebuilt from scratch on each call.
    /// </summary>
    private void RefreshTrayMenu()
    {
        var connected = _controller.Core.Connected;
        var active = _controller.Core.ActiveNode;
        _trayStatusItem.Text = connected ? "已连接" : "未连接";
        _trayStatusItem.Image = connected ? TrayMenuVisuals.Connected : TrayMenuVisuals.Disconnected;
        _trayStatusItem.Tag = connected ? "status-connected" : "status";
        _trayConnectionItem.Text = connected ? "断开连接" : "连接网络";
        _trayConnectionItem.Image = connected ? TrayMenuVisuals.Disconnect : TrayMenuVisuals.Power;
        // The stored mode is normalized first. ModeDisplayName and the three selection checks then
        // compare against "rule", "global" and "direct" only.
        var currentMode = MihomoService.NormalizeMode(_controller.Settings.ProxyMode);
        _trayModeItem.Text = "代理模式  ·  " + ModeDisplayName(currentMode);
        ApplyTrayModeSelection(_trayRuleModeItem, currentMode == "rule");
        ApplyTrayModeSelection(_trayGlobalModeItem, currentMode == "global");
        ApplyTrayModeSelection(_trayDirectModeItem, currentMode == "direct");
        _trayCurrentNodeItem.Text = "当前节点  ·  " + (string.IsNullOrWhiteSpace(active) ? "未选择" : active);
        _tray.Text = connected ? "辰星网络助手 · 已连接" : "辰星网络助手 · 未连接";
        _trayNodesItem.DropDownItems.Clear();
        // An empty node list gets a single disabled placeholder entry. The method returns early,
        // so no click handlers are attached.
        if (_controller.Nodes.Count == 0)
        {
            var empty = new ToolStripMenuItem("暂无可用节点") { Enabled = false, Image = TrayMenuVisuals.NodeMuted };
            ConfigureTrayItem(empty, tag: "meta");
            _trayNodesItem.DropDownItems.Add(empty);
            return;
        }
        foreach (var item in _controller.Nodes)
        {
            // Node names are compared ordinally against the active node. For example, a node whose
            // measured latency displays as 120 ms shows as "flag  name   120 ms". An untested node
            // (negative latency) shows no latency suffix.
            var selected = string.Equals(item.Name, active, StringComparison.Ordinal);
            var displayed = DisplayedLatency(item.Name, item.Latency);
            var latency = displayed < 0 ? string.Empty : $"   {displayed} ms";
            var node = new ToolStripMenuItem(item.Flag + "  " + item.Name + latency) { Image = selected ? TrayMenuVisuals.SelectedNode : TrayMenuVisuals.NodeMuted };
            ConfigureTrayItem(node, tag: selected ? "selected-node" : null);
            // Each handler captures its own node item. The selection runs through SafeAsync, so it
            // is skipped while another action runs.
            node.Click += async (_, _) => await SafeAsync(() => _controller.SelectNodeAsync(item));
            _trayNodesItem.DropDownItems.Add(node);
        }
    }

    /// <summary>
    /// Mode items reuse the node images and the "selected-node" tag to mark the current mode, the
    /// same way selected nodes are marked.
    /// </summary>
    private static void ApplyTrayModeSelection(ToolStripMenuItem item, bool selected)
    {
        item.Image = selected ? TrayMenuVisuals.SelectedNode : TrayMenuVisuals.NodeMuted;
        item.Tag = selected ? "selected-node" : null;
    }

    /// <summary>
    /// Anything other than "global" or "direct", including unexpected values, is labelled as rule
    /// mode.
    /// </summary>
    private static string ModeDisplayName(string mode) => mode switch
    {
        "global" => "全局模式",
        "direct" => "直连模式",
        _ => "规则模式"
    };

    /// <summary>
    /// Header sizes go through Px because this chrome is never passed through page.Scale. Button
    /// positions are set later by LayoutHeaderEntries, on each host resize and on every
    /// UpdateAccountEntries call.
    /// </summary>
    private Panel BuildHeader()
    {
        var header = new RainbowPanel
        {
            Dock = DockStyle.Top,
            Height = Px(56),
            BackColor = Theme.Surface,
            FillColor = Theme.Surface,
            GradientColors = null,
            BorderGradientColors = null,
            Padding = new Padding(0, 0, Px(23), 0)
        };
        _versionLabel.Text = "版本号 " + AppVersion.Display;
        _versionLabel.TextAlign = ContentAlignment.MiddleLeft;
        _versionLabel.ForeColor = Theme.Muted;
        _versionLabel.BackColor = Color.Transparent;
        _versionLabel.Font = Theme.UiFont(8.1f, FontStyle.Bold);
        _versionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;

        _loginEntry.Height = Px(34);
        _registerEntry.Height = Px(34);
        _logoutEntry.Height = Px(34);
        _logoutEntry.Visible = false;
        // When signed in, the login button doubles as the profile shortcut showing the account
        // name. Otherwise it opens the sign-in dialog.
        _loginEntry.Click += (_, _) =>
        {
            if (_controller.IsAuthenticated)
            {
                _page = "profile";
                RefreshCurrentPage();
            }
            else ShowAuthentication(false);
        };
        _registerEntry.Click += (_, _) => ShowAuthentication(true);
        _logoutEntry.Click += async (_, _) => await LogoutFromHeaderAsync();

        _accountHost.Dock = DockStyle.Right;
        _accountHost.Width = Px(330);
        _accountHost.Controls.AddRange(new Control[] { _loginEntry, _registerEntry, _logoutEntry });
        header.Controls.AddRange(new Control[] { _accountHost, _versionLabel });
        _accountHost.Resize += (_, _) => LayoutHeaderEntries(_accountHost);
        UpdateAccountEntries();
        return header;
    }

    /// <summary>
    /// Places the version label and the account buttons at fixed, scaled coordinates. Signed in, it
    /// shows a wide account button at x Px(4)=3 and a logout button at Px(194)=136. Signed out, it
    /// shows login at Px(116)=81 and register at Px(224)=157. Visibility is decided by
    /// UpdateAccountEntries.
    /// </summary>
    private void LayoutHeaderEntries(Control accountHost)
    {
        _versionLabel.SetBounds(Px(24), 0, Px(132), Px(56));
        if (_controller.IsAuthenticated)
        {
            _loginEntry.SetBounds(Px(4), Px(10), Px(178), Px(36));
            _logoutEntry.SetBounds(Px(194), Px(10), Px(126), Px(36));
        }
        else
        {
            _loginEntry.SetBounds(Px(116), Px(10), Px(96), Px(36));
            _registerEntry.SetBounds(Px(224), Px(10), Px(96), Px(36));
        }
        _loginEntry.BringToFront();
        _registerEntry.BringToFront();
        _logoutEntry.BringToFront();
    }

    /// <summary>
    /// The border gradient comes from the button text through Theme.StableSpectrumIndex, offset by
    /// one, so buttons with the same caption always get the same colours.
    /// </summary>
    private static ModernButton StableButton(string text, Color fill, Color hover, Color border) => new()
    {
        Text = text,
        Height = 40,
        Radius = 11,
        FillColor = Theme.ButtonFill,
        HoverColor = Theme.ButtonHover,
        PressedColor = Theme.ButtonPressed,
        BorderColor = Color.FromArgb(154, 157, 164),
        GradientColors = null,
        BorderGradientColors = Theme.SpectrumColors(Theme.StableSpectrumIndex(text) + 1, 245),
        GradientAngle = 12,
        ForeColor = Theme.SpectrumText(text, false),
        Font = Theme.UiFont(8.5f, FontStyle.Bold)
    };

    /// <summary>
    /// The account button shows the user's Account, or a profile caption if the user or Account is
    /// null. Register and logout visibility swap with the sign-in state, and then the header is
    /// laid out again.
    /// </summary>
    private void UpdateAccountEntries()
    {
        var isAuthenticated = _controller.IsAuthenticated;
        _loginEntry.Text = isAuthenticated ? _controller.User?.Account ?? "个人中心" : "登录";
        _loginEntry.Width = isAuthenticated ? Px(176) : Px(92);
        _registerEntry.Visible = !isAuthenticated;
        _logoutEntry.Visible = isAuthenticated;
        LayoutHeaderEntries(_accountHost);
    }

    /// <summary>
    /// Asks for confirmation, logs out through SafeAsync, then returns to the home page and
    /// rebuilds both the header and the content.
    /// </summary>
    private async Task LogoutFromHeaderAsync()
    {
        if (!_controller.IsAuthenticated) return;
        if (MessageBox.Show("确定退出当前账号？", "退出登录", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        await SafeAsync(_controller.LogoutAsync);
        _page = "home";
        UpdateAccountEntries();
        RefreshCurrentPage();
    }

    /// <summary>
    /// Shows the modal sign-in or registration dialog owned by this window. It returns true only
    /// when the dialog ends with OK, which lets BuyAsync continue straight into the purchase.
    /// </summary>
    private bool ShowAuthentication(bool register)
    {
        using var dialog = new LoginForm(_controller, register);
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        _page = "profile";
        UpdateAccountEntries();
        RefreshCurrentPage();
        return true;
    }

    /// <summary>
    /// Navigation buttons are stacked from y=Px(112)=78 with a step of Px(51)=36, giving tops of
    /// 78, 114, 150, 186 and 222. Each button's Tag and its _navButtons key hold the page id.
    /// </summary>
    private Panel BuildSidebar()
    {
        var sidebar = new RainbowPanel
        {
            Dock = DockStyle.Left,
            Width = Px(184),
            BackColor = Theme.Sidebar,
            FillColor = Theme.Sidebar,
            GradientColors = Theme.SpectrumColors(6, 58),
            BorderGradientColors = Theme.SpectrumColors(2, 230),
            Padding = new Padding(Px(14), Px(16), Px(14), Px(16))
        };
        // Draws a one-pixel vertical gradient line on the sidebar's right edge. The Math.Max calls
        // keep the brush rectangle valid when the panel has zero width or height.
        sidebar.Paint += (_, e) =>
        {
            using var border = Theme.GradientBrush(new RectangleF(Math.Max(0, sidebar.Width - 1), 0, 1, Math.Max(1, sidebar.Height)), Theme.SpectrumColors(2, 245), 90F);
            using var pen = new Pen(border);
            e.Graphics.DrawLine(pen, sidebar.Width - 1, 0, sidebar.Width - 1, sidebar.Height);
        };
        var logo = new PictureBox
        {
            Left = Px(62),
            Top = Px(22),
            Width = Px(58),
            Height = Px(58),
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = Theme.AppIcon.ToBitmap()
        };
        sidebar.Controls.Add(logo);
        var buttons = new[]
        {
            ("⌂   首页", "home"),
            ("◎   节点", "nodes"),
            ("◇   个人中心", "profile"),
            ("☆   会员", "membership"),
            ("⚙   设置", "settings")
        };
        var y = Px(112);
        foreach (var (text, id) in buttons)
        {
            var button = new ModernButton
            {
                Text = text,
                Tag = id,
                Left = Px(10),
                Top = y,
                Width = Px(150),
                Height = Px(43),
                Radius = Px(11),
                FillColor = Theme.ButtonFill,
                HoverColor = Theme.ButtonHover,
                PressedColor = Theme.ButtonPressed,
                BorderColor = Theme.Sidebar,
                GradientColors = null,
                BorderGradientColors = Theme.SpectrumColors(Theme.StableSpectrumIndex(text) + 2, 205),
                ForeColor = Theme.SpectrumText(text, true),
                TextPlacement = ContentAlignment.MiddleLeft,
                Font = Theme.UiFont(9f, FontStyle.Bold)
            };
            button.Click += (_, _) =>
            {
                _page = id;
                RefreshCurrentPage();
                // Opening the nodes page starts a latency test at once instead of waiting up to 5
                // s for the timer.
                if (id == "nodes") _ = RefreshLatencyQuietlyAsync();
            };
            sidebar.Controls.Add(button);
            _navButtons[id] = button;
            y += Px(51);
        }
        return sidebar;
    }

    /// <summary>
    /// Runs only once. Initialization errors are reported but do not stop the rest of the startup.
    /// An unauthenticated user is prompted to sign in, or to register if onboarding has never been
    /// completed. Only after that are the timers started and traffic fetched once.
    /// </summary>
    private async void OnShown(object? sender, EventArgs e)
    {
        if (_initialized) return;
        _initialized = true;
        if (_previewMode)
        {
            RefreshCurrentPage();
            return;
        }

        // Registered against this window's handle so that WndProc receives the hot-key message.
        // DisposeOwnedResources unregisters it.
        GlobalHotKey.Register(Handle);
        try
        {
            UseWaitCursor = true;
            await _controller.InitializeAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "初始化失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }

        if (!_controller.IsAuthenticated)
            ShowAuthentication(!_controller.Settings.HasCompletedOnboarding);
        UpdateAccountEntries();
        RefreshCurrentPage();
        _latencyTimer.Start();
        _proxyGuardTimer.Start();
        _membershipTimer.Start();
        _trafficTimer.Start();
        await RefreshTrafficQuietlyAsync();
        // The "--background" argument hides the window only after initialization and timer
        // start-up, so the client keeps running from the tray.
        if (Environment.GetCommandLineArgs().Contains("--background")) Hide();
    }

    protected override void WndProc(ref Message m)
    {
        // 0x0312 is the Win32 WM_HOTKEY message. Only the id registered by GlobalHotKey toggles
        // the connection, and it goes through SafeAsync. Every message is still passed on to the
        // base handler.
        if (m.Msg == 0x0312 && m.WParam.ToInt32() == GlobalHotKey.HotKeyId)
            _ = SafeAsync(_controller.ToggleConnectionAsync);
        base.WndProc(ref m);
    }

    /// <summary>
    /// Restyles the navigation buttons, disposes the previous page, builds the page for _page, then
    /// themes and scales it. It bails out once the form is being disposed, because timer and event
    /// callbacks can still reach it.
    /// </summary>
    private void RefreshCurrentPage()
    {
        if (IsDisposed || Disposing) return;
        UpdateAccountEntries();
        foreach (var (key, button) in _navButtons)
        {
            var selected = key == _page;
            var spectrumIndex = Theme.StableSpectrumIndex(key);
            button.FillColor = Theme.ButtonFill;
            button.HoverColor = Theme.ButtonHover;
            button.PressedColor = Theme.ButtonPressed;
            button.BorderColor = selected ? Theme.Border : Theme.Sidebar;
            button.GradientColors = null;
            button.BorderGradientColors = Theme.SpectrumColors(spectrumIndex + 2, selected ? 250 : 178);
            button.ForeColor = Theme.SpectrumText(button.Text, !selected);
            button.Invalidate();
        }

        _content.SuspendLayout();
        // The controls are copied to an array before Clear, then disposed after removal. Disposing
        // while still inside the collection would change it during enumeration.
        var previousPage = _content.Controls.Cast<Control>().ToArray();
        _content.Controls.Clear();
        foreach (var control in previousPage) control.Dispose();

        Control page = _page switch
        {
            "nodes" => BuildNodesPage(),
            "profile" => BuildProfilePage(),
            "membership" => BuildMembershipPage(),
            "settings" => BuildSettingsPage(),
            _ => BuildHomePage()
        };

        Theme.ApplyToTree(page);
        // Pages are laid out in unscaled units and shrunk here. For example, a 900-wide card
        // becomes 630 wide. Fonts are handled separately by ScaleFonts.
        page.Scale(new SizeF(CompactScale, CompactScale));
        Theme.ScaleFonts(page, CompactFontScale);
        _content.Controls.Add(page);
        _content.ResumeLayout(true);
    }

    private static void AddHeader(FlowLayoutPanel page, string title, string subtitle)
    {
        page.Controls.Add(Theme.Title(title));
        page.Controls.Add(Theme.Subtitle(subtitle));
    }

    /// <summary>
    /// Scales a layout value by CompactScale, rounds it, and never returns less than 1. Examples:
    /// Px(56)=39 (39.2) and Px(1)=1 (0.7). Math.Round rounds halves to even, so Px(5)=4 (3.5).
    /// </summary>
    private static int Px(int value) => Math.Max(1, (int)Math.Round(value * CompactScale));

    private Control BuildHomePage()
    {
        var page = Theme.Page(scroll: true);
        AddHeader(page, "首页", "轻松连接，按需选择访问方式，稳定使用网络服务。");

        var connected = _controller.Core.Connected;
        // The displayed node is the active node if there is one, otherwise the first node in the
        // list, otherwise a "no node selected" placeholder.
        var node = _controller.Core.ActiveNode.Length > 0
            ? _controller.Core.ActiveNode
            : _controller.Nodes.FirstOrDefault()?.Name ?? "尚未选择节点";

        var status = Theme.Card(262, 900, true);
        status.Controls.Add(new Label
        {
            Left = 30,
            Top = 28,
            Width = 330,
            Height = 26,
            Text = connected ? "●  网络已安全连接" : "○  当前未连接",
            ForeColor = connected ? Theme.Success : Theme.Muted,
            Font = Theme.UiFont(10F, FontStyle.Bold)
        });
        status.Controls.Add(new Label
        {
            Left = 30,
            Top = 62,
            Width = 334,
            Height = 58,
            Text = connected ? "连接状态良好" : "准备就绪",
            ForeColor = Theme.Text,
            Font = Theme.UiFont(22F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            UseCompatibleTextRendering = false
        });
        status.Controls.Add(new Label
        {
            Left = 32,
            Top = 127,
            Width = 320,
            Height = 34,
            Text = "当前节点\u3000" + node,
            ForeColor = Theme.Muted,
            Font = Theme.UiFont(9.4f, FontStyle.Bold),
            AutoEllipsis = true
        });
        status.Controls.Add(new Label
        {
            Left = 32,
            Top = 176,
            Width = 310,
            Height = 36,
            Text = connected ? "系统代理已接管，可随时切换模式或节点。" : "选择模式后点击右侧按钮开始连接。",
            ForeColor = Theme.Muted,
            Font = Theme.UiFont(8.3f, FontStyle.Bold),
            AutoEllipsis = true
        });

        var currentMode = MihomoService.NormalizeMode(_controller.Settings.ProxyMode);
        status.Controls.Add(new Label
        {
            Left = 378,
            Top = 31,
            Width = 346,
            Height = 22,
            Text = "连接模式  ·  选择后立即生效",
            ForeColor = Theme.Muted,
            Font = Theme.UiFont(8.4f, FontStyle.Bold)
        });
        var modeSelector = new ProxyModeSelector
        {
            Left = 374,
            Top = 58,
            BackColor = Color.Transparent,
            SelectedMode = currentMode
        };
        var modeDescription = new Label
        {
            Left = 378,
            Top = 154,
            Width = 342,
            Height = 44,
            Text = ModeDescription(currentMode),
            ForeColor = Theme.Muted,
            Font = Theme.UiFont(8.1f, FontStyle.Bold),
            AutoEllipsis = true
        };
        // Picking the mode that the normalized setting already holds does nothing. Otherwise the
        // selector and description update immediately, before the controller call is awaited
        // through SafeAsync.
        modeSelector.ModeSelected = async mode =>
        {
            if (string.Equals(MihomoService.NormalizeMode(_controller.Settings.ProxyMode), mode, StringComparison.Ordinal))
                return;
            modeSelector.SelectedMode = mode;
            modeDescription.Text = ModeDescription(mode);
            await SafeAsync(() => _controller.SetProxyModeAsync(mode));
        };
        status.Controls.Add(modeSelector);
        status.Controls.Add(modeDescription);
        modeSelector.BringToFront();

        var powerButton = new CircularConnectButton
        {
            Left = 734,
            Top = 57,
            Connected = connected
        };
        // Signed-out users get the sign-in dialog. Users without network access are sent to the
        // membership page with a notice. Only then is the connection toggled.
        powerButton.Click += async (_, _) =>
        {
            if (!_controller.IsAuthenticated) { ShowAuthentication(false); return; }
            if (!_controller.HasNetworkAccess)
            {
                _page = "membership";
                RefreshCurrentPage();
                MessageBox.Show("30分钟试用已结束，请先开通或续费会员。", "使用权限", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await SafeAsync(_controller.ToggleConnectionAsync);
        };
        status.Controls.Add(powerButton);
        page.Controls.Add(status);

        var membership = _controller.User?.Membership;
        var trial = _controller.Trial;
        // The active plan is the first plan whose Id equals the membership's PlanId. It stays null
        // when there is no membership or no matching plan.
        var activePlan = _controller.Plans.FirstOrDefault(x => x.Id == membership?.PlanId);
        var totalTraffic = activePlan?.TrafficBytes ?? 0L;
        var usedTraffic = _controller.EffectiveTrafficUsedBytes;
        // A total of zero or less gives 0 remaining, and usage is never negative. For example, 100
        // GB total with 30 GB used leaves 70 GB, and 120 GB used leaves 0.
        var remainingTraffic = totalTraffic > 0L ? Math.Max(0L, totalTraffic - usedTraffic) : 0L;
        var infoRow = Theme.Row(900, 130);
        infoRow.Controls.Add(BuildTrafficUsageCard(activePlan, membership, trial, totalTraffic, usedTraffic, remainingTraffic));
        // Without an active membership the card shows trial or not-subscribed. With one, it
        // prefers the plan name, then a lifetime or valid-member label when the plan is unknown.
        var planValue = !_controller.HasActiveMembership
            ? trial.Active ? "30分钟试用" : "未开通"
            : activePlan?.Name ?? (membership?.Lifetime == true ? "永久会员" : "有效会员");
        var planCard = Theme.MetricCard(
            "当前套餐",
            planValue,
            _controller.HasActiveMembership
            ? $"可用设备 {CommercialDeviceLimit(activePlan, membership)} 台"
            : trial.Active
                ? "本机剩余 " + FormatTrialRemaining(trial.Remaining)
                : "可前往会员页开通", 286);
        planCard.Height = 118;
        infoRow.Controls.Add(planCard);
        var expiryCard = Theme.MetricCard(
            "到期时间",
            membership?.Lifetime == true
                ? "永久有效"
                : _controller.HasActiveMembership
                    ? FormatDate(membership?.ExpiresAt, true)
                    : trial.Active
                        ? FormatTrialRemaining(trial.Remaining)
                        : "试用已结束",
            _controller.HasActiveMembership
            ? "会员权益正常"
            : trial.Active
                ? "本机总试用时间仅30分钟"
                : "请开通会员继续使用", 286);
        expiryCard.Height = 118;
        infoRow.Controls.Add(expiryCard);
        page.Controls.Add(infoRow);

        var actions = Theme.Row(900, 48);
        actions.Controls.Add(Theme.SecondaryButton("刷新数据", async (_, _) => await SafeAsync(_controller.RefreshAllAsync)));
        actions.Controls.Add(Theme.SecondaryButton("选择节点", (_, _) =>
        {
            _page = "nodes";
            RefreshCurrentPage();
        }));
        var testNetworkButton = Theme.SecondaryButton("检测网络", async (_, _) =>
        {
            var ok = await _controller.TestInternetAsync();
            MessageBox.Show(ok ? "当前网络连接正常。" : "当前网络检测失败。", "网络检测");
        });
        testNetworkButton.Width = 116;
        actions.Controls.Add(testNetworkButton);
        page.Controls.Add(actions);

        return page;
    }

    /// <summary>
    /// Branches are checked in order: signed out, trial only, member whose plan is not loaded, plan
    /// with no traffic cap, then capped plan. The first match sets the card's text, ratio and
    /// colour.
    /// </summary>
    private TrafficUsageCard BuildTrafficUsageCard(Plan? activePlan, Membership? membership, TrialStatus trial, long totalTraffic, long usedTraffic, long remainingTraffic)
    {
        var card = new TrafficUsageCard { Caption = "已用流量" };
        if (!_controller.IsAuthenticated)
        {
            card.ValueText = "—";
            card.DetailText = "登录后同步套餐与剩余流量";
        }
        else if (!_controller.HasActiveMembership && trial.Active)
        {
            card.ValueText = "试用可用";
            card.DetailText = "本机剩余 " + FormatTrialRemaining(trial.Remaining);
            // In the trial branch the bar shows the remaining share of the 30-minute trial. With
            // 12 minutes left, the ratio is 0.4.
            card.UsageRatio = trial.Remaining.TotalMinutes / 30.0;
            card.ProgressColor = Theme.Success;
        }
        else if (_controller.HasActiveMembership && activePlan == null)
        {
            card.ValueText = "待同步";
            card.DetailText = "点击刷新数据获取套餐流量";
        }
        else if (totalTraffic <= 0L)
        {
            card.ValueText = FormatBytes(usedTraffic);
            card.DetailText = "不限流量 · 本机实时统计";
            card.UsageRatio = 0;
        }
        else
        {
            // The ratio is clamped to 0..1, and colour bands start at 75% and 90%. For example, 80
            // GB used of 100 GB gives 0.8 and the warning colour, while 95 GB gives the danger
            // colour.
            var ratio = Math.Clamp(usedTraffic / (double)totalTraffic, 0, 1);
            card.ValueText = FormatBytes(usedTraffic);
            card.DetailText = $"{TrafficDisplayFormatter.Percentage(ratio, usedTraffic)} · 剩余 {FormatBytes(remainingTraffic)} / 共 {FormatBytes(totalTraffic)}";
            card.UsageRatio = ratio;
            card.ProgressColor = ratio >= .90 ? Theme.Danger : ratio >= .75 ? Theme.Warning : Theme.RainbowBlue;
        }
        return card;
    }

    /// <summary>
    /// The mode is normalized before matching, so any value other than "global" or "direct" gets
    /// the rule-mode description.
    /// </summary>
    private static string ModeDescription(string mode) => MihomoService.NormalizeMode(mode) switch
    {
        "global" => "全部网络请求通过当前节点。",
        "direct" => "使用本地网络，不经过辰星节点。",
        _ => "国内直连，其他服务智能走节点。"
    };

    /// <summary>
    /// Passes the plan's and the membership's device limits to BusinessRules.ResolveDeviceLimit.
    /// The membership defaults to null so the membership page can call this with a plan alone.
    /// </summary>
    private static int CommercialDeviceLimit(Plan? plan, Membership? membership = null)
        => BusinessRules.ResolveDeviceLimit(plan?.DeviceLimit, membership?.DeviceLimit);

    /// <summary>
    /// The maps are cleared first because the previous nodes page has already been disposed. This
    /// page then registers its new labels, buttons and cards in them.
    /// </summary>
    private Control BuildNodesPage()
    {
        _latencyLabels.Clear();
        _latencyQualityLabels.Clear();
        _nodeSelectButtons.Clear();
        _nodeCards.Clear();

        var page = Theme.Page(scroll: true);
        AddHeader(page, "节点", "按延迟与可用状态选择线路；当前节点会自动更新，页面不再闪烁。");
        var toolbar = Theme.Row(900, 48);
        var syncButton = Theme.SecondaryButton("同步线路", async (_, _) => await SafeAsync(_controller.SyncLinesAsync));
        var testButton = Theme.PrimaryButton("延迟测速", async (_, _) => await SafeAsync(_controller.TestNodesAsync));
        var bestButton = Theme.SecondaryButton("智能优选", async (_, _) => await SafeAsync(_controller.SelectBestNodeAsync));
        bestButton.Width = 112;
        toolbar.Controls.Add(syncButton);
        toolbar.Controls.Add(testButton);
        toolbar.Controls.Add(bestButton);
        toolbar.Controls.Add(new Label
        {
            Width = 325,
            Height = 44,
            Margin = new Padding(12, 0, 0, 0),
            Text = "每 5 秒自动更新当前节点\u3000·\u3000绿色更快，红色较慢",
            ForeColor = Theme.Muted,
            Font = Theme.UiFont(8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        });
        page.Controls.Add(toolbar);

        var card = Theme.Card(485, 900, false);
        var grid = new FlowLayoutPanel
        {
            Left = 16,
            Top = 14,
            Width = 868,
            Height = 455,
            AutoScroll = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent,
            Padding = new Padding(0)
        };
        if (_controller.Nodes.Count == 0)
        {
            // The empty-list message depends on sign-in state and network access: sign in first,
            // ask for a line sync, or renew membership.
            var emptyText = !_controller.IsAuthenticated
                ? "登录后即可同步和选择节点。"
                : _controller.HasNetworkAccess
                    ? "账号权限已生效，但服务端暂未下发可用节点。\r\n请点击同步线路；仍为空时请联系管理员配置试用/会员订阅。"
                    : "30分钟试用已结束，请开通会员后同步节点。";
            grid.Controls.Add(new Label
            {
                Width = 820,
                Height = 118,
                Text = "暂无节点\r\n" + emptyText,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Theme.Muted,
                Font = Theme.UiFont(10F, FontStyle.Bold)
            });
        }
        // The recommended node has the lowest displayed latency among tested nodes. OrderBy is
        // stable, so a tie goes to the one listed earlier.
        var recommendedNode = _controller.Nodes
            .Where(x => DisplayedLatency(x.Name, x.Latency) >= 0)
            .OrderBy(x => DisplayedLatency(x.Name, x.Latency))
            .FirstOrDefault();
        var selectedNode = _pendingNodeName ?? _controller.Core.ActiveNode;
        // Cards are ordered with the selected node first, then by displayed latency with untested
        // nodes last, then by original position. For example, untested A, B at 200 and C at 90
        // with B selected gives B, C, A.
        foreach (var item in _controller.Nodes
            .Select((item, index) => new { item, index })
            .OrderBy(x => string.Equals(x.item.Name, selectedNode, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(x => DisplayedLatency(x.item.Name, x.item.Latency) >= 0 ? DisplayedLatency(x.item.Name, x.item.Latency) : int.MaxValue)
            .ThenBy(x => x.index)
            .Select(x => x.item))
        {
            var isSelected = string.Equals(_pendingNodeName ?? _controller.Core.ActiveNode, item.Name, StringComparison.Ordinal);
            var displayedLatency = DisplayedLatency(item.Name, item.Latency);
            var latencyColor = LatencyColor(displayedLatency);
            var isRecommended = recommendedNode != null && string.Equals(recommendedNode.Name, item.Name, StringComparison.Ordinal);
            var row = Theme.Card(104, 416, isSelected);
            row.Margin = new Padding(0, 0, 12, 12);
            row.Controls.Add(new Label { Left = 18, Top = 13, Width = 228, Height = 25, Text = item.Flag + "  " + item.Name, ForeColor = Theme.Text, Font = Theme.UiFont(10.2f, FontStyle.Bold), AutoEllipsis = true });
            if (isSelected || isRecommended)
            {
                row.Controls.Add(new Label
                {
                    Left = 247,
                    Top = 14,
                    Width = 54,
                    Height = 21,
                    Text = isSelected ? "当前" : "推荐",
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = isSelected ? Theme.Success : Theme.Muted,
                    BackColor = Color.Transparent,
                    Font = Theme.UiFont(7.8f, FontStyle.Bold)
                });
            }
            var latency = new Label
            {
                Left = 18,
                Top = 43,
                Width = 270,
                Height = 22,
                Text = item.Region + "\u3000" + (displayedLatency < 0 ? "未测速" : displayedLatency + " ms"),
                ForeColor = latencyColor,
                Font = Theme.UiFont(8.6f, FontStyle.Bold)
            };
            row.Controls.Add(latency);
            // Assigning through the indexer means that when two nodes share a name, the later
            // card's controls replace the earlier ones in the map.
            _latencyLabels[item.Name] = latency;

            var quality = new Label
            {
                Left = 18,
                Top = 70,
                Width = 270,
                Height = 20,
                Text = LatencyQuality(displayedLatency),
                ForeColor = latencyColor,
                Font = Theme.UiFont(7.9f, FontStyle.Bold)
            };
            row.Controls.Add(quality);
            _latencyQualityLabels[item.Name] = quality;
            var selectButton = Theme.PrimaryButton("选择", null);
            selectButton.SetBounds(302, 32, 92, 40);
            selectButton.Click += async (_, _) => await SelectNodeFromUiAsync(item);
            _nodeSelectButtons[item.Name] = selectButton;
            _nodeCards[item.Name] = row;
            ApplyNodeSelectionStyle(selectButton, row, isSelected);
            row.Controls.Add(selectButton);
            grid.Controls.Add(row);
        }
        card.Controls.Add(grid);
        page.Controls.Add(card);
        return page;
    }

    /// <summary>
    /// Ignores clicks while another action runs or when the node is already the pending or active
    /// one. The pending name is set and the cards restyled before the switch is awaited, so the UI
    /// reacts immediately.
    /// </summary>
    private async Task SelectNodeFromUiAsync(NodeItem item)
    {
        if (Volatile.Read(ref _operationInProgress) == 1 ||
            string.Equals(_pendingNodeName ?? _controller.Core.ActiveNode, item.Name, StringComparison.Ordinal))
            return;

        _pendingNodeName = item.Name;
        ApplyNodeSelectionVisuals(item.Name);
        try
        {
            await SafeAsync(() => _controller.SelectNodeAsync(item));
        }
        finally
        {
            // The pending name is cleared even when the switch fails. The cards are then restyled
            // from the controller's real active node, but only if the nodes page is still shown.
            _pendingNodeName = null;
            if (_page == "nodes" && !IsDisposed && !Disposing)
                ApplyNodeSelectionVisuals(_controller.Core.ActiveNode);
        }
    }

    /// <summary>
    /// Restyles every registered card and button, skipping pairs whose controls were disposed. A
    /// null or unmatched name leaves every card unselected.
    /// </summary>
    private void ApplyNodeSelectionVisuals(string? selectedName)
    {
        foreach (var (name, button) in _nodeSelectButtons)
        {
            if (_nodeCards.TryGetValue(name, out var card) && !button.IsDisposed && !card.IsDisposed)
                ApplyNodeSelectionStyle(button, card, string.Equals(name, selectedName, StringComparison.Ordinal));
        }
    }

    private static void ApplyNodeSelectionStyle(ModernButton button, RoundedPanel card, bool selected)
    {
        // The text is set before computing the spectrum index because the index is derived from
        // the new text, so selected and unselected buttons get different border gradients.
        button.Text = selected ? "已选择" : "选择";
        var spectrumIndex = Theme.StableSpectrumIndex(button.Text);
        button.FillColor = Theme.ButtonFill;
        button.HoverColor = Theme.ButtonHover;
        button.PressedColor = Theme.ButtonPressed;
        button.BorderColor = selected ? Theme.RainbowGreen : Theme.Border;
        button.GradientColors = null;
        button.BorderGradientColors = Theme.SpectrumColors(spectrumIndex + 2, selected ? 255 : 220);
        button.ForeColor = selected ? Theme.Success : Theme.Text;
        // A selected button loses the hand cursor and tab stop. A click on it still reaches
        // SelectNodeFromUiAsync, which returns early because the name already matches.
        button.Cursor = selected ? Cursors.Default : Cursors.Hand;
        button.TabStop = !selected;

        card.FillColor = selected ? Theme.SurfaceRaised : Theme.Surface;
        card.BorderColor = selected ? Theme.RainbowGreen : Theme.Border;
        card.GradientColors = null;
        card.BorderGradientColors = Theme.SpectrumColors(spectrumIndex + 1, selected ? 255 : 210);
        card.BorderWidth = selected ? 1.35f : 1f;
        button.Invalidate();
        card.Invalidate();
    }

    private Control BuildProfilePage()
    {
        var page = Theme.Page(scroll: true);
        AddHeader(page, "个人中心", "管理账号资料与会员权益。");
        var user = _controller.User;
        // Without a user, the page shows only a sign-in card with login and register buttons, and
        // returns early.
        if (user == null)
        {
            var loginCard = Theme.Card(220, 900, true);
            loginCard.Controls.Add(new Label { Left = 28, Top = 28, Width = 500, Height = 36, Text = "登录辰星账号", ForeColor = Theme.Text, Font = Theme.UiFont(17F, FontStyle.Bold) });
            loginCard.Controls.Add(new Label { Left = 30, Top = 75, Width = 620, Height = 48, Text = "登录后可同步会员权益、充值套餐、管理设备并获取可用节点。", ForeColor = Theme.Muted, Font = Theme.UiFont(9F, FontStyle.Bold) });
            var loginButton = Theme.PrimaryButton("登录账号", (_, _) => ShowAuthentication(false));
            loginButton.SetBounds(30, 142, 120, 42);
            var registerButton = Theme.SecondaryButton("免费注册", (_, _) => ShowAuthentication(true));
            registerButton.SetBounds(164, 142, 120, 42);
            loginCard.Controls.AddRange(new Control[] { loginButton, registerButton });
            page.Controls.Add(loginCard);
            return page;
        }
        var member = user.Membership;
        var activePlan = _controller.Plans.FirstOrDefault(x => x.Id == member?.PlanId);
        var account = Theme.Card(222, 900, true);
        account.Controls.Add(new Label { Left = 26, Top = 23, Width = 280, Height = 30, Text = "账号信息", ForeColor = Theme.Text, Font = Theme.UiFont(13F, FontStyle.Bold) });
        AddInfo(account, 28, 72, "登录账号", user.Account ?? "—");
        // The status reads lifetime member or valid member only while membership is active.
        // Otherwise it shows not-subscribed in the muted colour.
        AddInfo(account, 458, 72, "会员状态", _controller.HasActiveMembership ? member?.Lifetime == true ? "永久会员" : "有效会员" : "未开通", _controller.HasActiveMembership ? Theme.Success : Theme.Muted);
        AddInfo(account, 28, 139, "到期时间", member?.Lifetime == true ? "永久有效" : FormatDate(member?.ExpiresAt));
        AddInfo(account, 458, 139, "套餐与流量", (activePlan?.Name ?? "未开通") + " · 已用 " + FormatBytes(_controller.EffectiveTrafficUsedBytes));
        page.Controls.Add(account);
        var security = Theme.Card(126, 900, false);
        security.Controls.Add(new Label { Left = 24, Top = 20, Width = 240, Height = 27, Text = "账号安全", ForeColor = Theme.Text, Font = Theme.UiFont(11.5f, FontStyle.Bold) });
        security.Controls.Add(new Label { Left = 24, Top = 55, Width = 620, Height = 44, Text = "登录凭证和线路配置均使用 Windows 当前用户加密保护。\r\n刷新资料可即时同步最新会员状态。", ForeColor = Theme.Muted, Font = Theme.UiFont(8.8f, FontStyle.Bold) });
        page.Controls.Add(security);
        var actions = Theme.Row(900, 48);
        actions.Controls.Add(Theme.PrimaryButton("刷新资料", async (_, _) => await SafeAsync(_controller.RefreshUserAsync)));
        actions.Controls.Add(Theme.SecondaryButton("续费会员", (_, _) =>
        {
            _page = "membership";
            RefreshCurrentPage();
        }));
        // Mirrors LogoutFromHeaderAsync: confirm, log out through SafeAsync, then go to home and
        // rebuild the header and page.
        var logoutButton = Theme.DangerButton("退出登录", async (_, _) =>
        {
            if (MessageBox.Show("确定退出当前账号？", "退出登录", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            await SafeAsync(_controller.LogoutAsync);
            _page = "home";
            UpdateAccountEntries();
            RefreshCurrentPage();
        });
        actions.Controls.Add(logoutButton);
        page.Controls.Add(actions);
        return page;
    }

    /// <summary>
    /// Adds a caption label and, 24 units below it, a larger value label at the same x. Long values
    /// are cut with an ellipsis at 360 units wide.
    /// </summary>
    private static void AddInfo(Control parent, int x, int y, string caption, string value, Color? valueColor = null)
    {
        parent.Controls.Add(new Label { Left = x, Top = y, Width = 120, Height = 20, Text = caption, ForeColor = Theme.Muted, Font = Theme.UiFont(8.5f, FontStyle.Bold) });
        parent.Controls.Add(new Label { Left = x, Top = y + 24, Width = 360, Height = 28, Text = value, ForeColor = valueColor ?? Theme.Text, Font = Theme.UiFont(11F, FontStyle.Bold), AutoEllipsis = true });
    }

    private Control BuildMembershipPage()
    {
        var page = Theme.Page(scroll: true);
        AddHeader(page, "会员", "选择会员方案，支付成功后权益将自动生效。");
        // When there are no plans, a placeholder card is shown. The loop below then adds nothing.
        if (_controller.Plans.Count == 0)
        {
            var empty = Theme.Card(112, 900, false);
            empty.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "套餐数据暂未加载，请稍后刷新。", ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleCenter });
            page.Controls.Add(empty);
        }
        var index = 0;
        // Only the first four plans are shown. The second one (index 1) gets the highlighted card,
        // the recommended badge and the accent price colour.
        foreach (var plan in _controller.Plans.Take(4))
        {
            var popular = index == 1;
            var card = Theme.Card(105, 900, popular);
            card.Margin = new Padding(0, 3, 0, 7);
            card.Controls.Add(new Label { Left = 20, Top = 18, Width = 210, Height = 27, Text = plan.Name, ForeColor = Theme.Text, Font = Theme.UiFont(12F, FontStyle.Bold), AutoEllipsis = true });
            card.Controls.Add(new Label { Left = 20, Top = 53, Width = 265, Height = 24, Text = $"{(plan.Lifetime ? "永久有效" : plan.DurationDays + " 天")}\u3000·\u3000{CommercialDeviceLimit(plan)} 台设备", ForeColor = Theme.Muted, Font = Theme.UiFont(8.7f, FontStyle.Bold) });
            if (popular) card.Controls.Add(new Label { Left = 238, Top = 20, Width = 76, Height = 22, Text = "推荐", ForeColor = Theme.Accent, Font = Theme.UiFont(8.2f, FontStyle.Bold) });
            card.Controls.Add(new Label { Left = 350, Top = 25, Width = 240, Height = 48, Text = plan.PriceText, ForeColor = popular ? Theme.Accent : Theme.Text, Font = Theme.UiFont(18.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
            var alipay = Theme.PrimaryButton("支付宝", null);
            alipay.SetBounds(640, 31, 104, 42);
            // Each of the two buttons passes its own method identifier to BuyAsync, together with
            // the captured plan.
            alipay.Click += async (_, _) => await BuyAsync(plan, "alipay");
            card.Controls.Add(alipay);
            var wechat = Theme.SecondaryButton("微信支付", null);
            wechat.SetBounds(756, 31, 112, 42);
            wechat.Click += async (_, _) => await BuyAsync(plan, "wechat");
            card.Controls.Add(wechat);
            page.Controls.Add(card);
            index++;
        }
        return page;
    }

    private Control BuildSettingsPage()
    {
        var page = Theme.Page(scroll: false);
        AddHeader(page, "设置", "常用选项集中展示，网络参数由客户端自动安全管理。");

        var selectedMode = MihomoService.NormalizeMode(_controller.Settings.ProxyMode);
        var mode = new ProxyModeSelector
        {
            SelectedMode = selectedMode,
            BackColor = Theme.Surface
        };
        // On this page, picking a mode only updates the local selectedMode captured by the save
        // handler. Nothing is applied until Save is pressed.
        mode.ModeSelected = newMode =>
        {
            selectedMode = MihomoService.NormalizeMode(newMode);
            mode.SelectedMode = selectedMode;
        };
        var startup = Check("登录 Windows 后自动启动", _controller.Settings.StartWithWindows);
        var tray = Check("关闭窗口时最小化到通知区域", _controller.Settings.MinimizeToTray);
        var notice = Check("显示 Windows 系统通知", _controller.Settings.ShowNotifications);
        var sync = Check("登录后自动同步官方线路", _controller.Settings.AutoSyncOfficialSubscription);

        var row = Theme.Row(900, 226);
        var modeCard = Theme.Card(216, 440, false);
        modeCard.Margin = new Padding(0, 0, 18, 0);
        modeCard.Controls.Add(new Label { Left = 22, Top = 18, Width = 250, Height = 26, Text = "连接方式", ForeColor = Theme.Text, Font = Theme.UiFont(11.5f, FontStyle.Bold) });
        mode.SetBounds(24, 48, 388, 96);
        modeCard.Controls.Add(mode);
        modeCard.Controls.Add(new Label { Left = 24, Top = 151, Width = 388, Height = 42, Text = "规则模式智能分流国内外流量；全局与直连可按需切换。", ForeColor = Theme.Muted, Font = Theme.UiFont(8.4f, FontStyle.Bold) });
        row.Controls.Add(modeCard);
        var systemCard = Theme.Card(216, 442, false);
        systemCard.Margin = new Padding(0);
        systemCard.Controls.Add(new Label { Left = 22, Top = 18, Width = 280, Height = 26, Text = "Windows 集成", ForeColor = Theme.Text, Font = Theme.UiFont(11.5f, FontStyle.Bold) });
        startup.SetBounds(24, 55, 350, 28); tray.SetBounds(24, 92, 350, 28); notice.SetBounds(24, 129, 350, 28); sync.SetBounds(24, 166, 350, 28);
        systemCard.Controls.AddRange(new Control[] { startup, tray, notice, sync });
        row.Controls.Add(systemCard);
        page.Controls.Add(row);

        var toolbar = Theme.Row(900, 48);
        var save = Theme.PrimaryButton("保存设置", async (_, _) =>
        {
            // Checkbox states are copied into locals before SafeAsync starts. If SetProxyModeAsync
            // throws, the setting assignments and the save are skipped, and SafeAsync reports the
            // error.
            var newMode = selectedMode;
            var newStartup = startup.Checked;
            var newTray = tray.Checked;
            var newNotice = notice.Checked;
            var newSync = sync.Checked;
            await SafeAsync(async () =>
            {
                await _controller.SetProxyModeAsync(newMode);
                _controller.Settings.StartWithWindows = newStartup;
                _controller.Settings.MinimizeToTray = newTray;
                _controller.Settings.ShowNotifications = newNotice;
                _controller.Settings.AutoSyncOfficialSubscription = newSync;
                await _controller.SaveSettingsAsync();
            });
        });
        toolbar.Controls.Add(save);
        var repair = Theme.SecondaryButton("一键修复系统网络", async (_, _) => await RepairSystemNetworkAsync());
        repair.Width = 148;
        toolbar.Controls.Add(repair);
        var website = Theme.SecondaryButton("官网与更新", (_, _) => WindowsIntegration.OpenUrl("https://assistant-home.example/"));
        website.Width = 112;
        toolbar.Controls.Add(website);
        page.Controls.Add(toolbar);
        var about = Theme.Card(70, 900, false);
        about.Controls.Add(new Label { Left = 20, Top = 15, Width = 850, Height = 40, Text = "版本号 " + AppVersion.Display + "\u3000·\u3000快捷键 Ctrl+Shift+C\u3000·\u3000异常断网自动恢复已启用", ForeColor = Theme.Muted, Font = Theme.UiFont(8.4f, FontStyle.Bold), AutoEllipsis = true });
        page.Controls.Add(about);
        return page;
    }

    private async Task RepairSystemNetworkAsync()
    {
        if (MessageBox.Show("将断开辰星连接，并清理失效的本地代理（包括 SakuraCat 遗留的 127.0.0.1:7897）、刷新 DNS、重置 WinHTTP 和 Winsock。\r\n\r\nWindows 会弹出一次管理员授权，是否继续？", "一键修复系统网络", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        await SafeAsync(async () =>
        {
            // The core is stopped first if it is connected or merely running, so the repair does
            // not race the client's own proxy. The result dialog uses a warning icon when internet
            // is still unavailable afterwards.
            if (_controller.Core.Connected || _controller.Core.Running) await _controller.Core.StopAsync();
            var result = await WindowsIntegration.RepairSystemNetworkAsync();
            MessageBox.Show(result.ToDisplayText(), "网络修复结果", MessageBoxButtons.OK, result.InternetAvailable ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        });
    }

    /// <summary>
    /// AutoSize is off so the SetBounds calls on the settings page decide each checkbox's size.
    /// </summary>
    private static CheckBox Check(string text, bool value) => new()
    {
        Text = text,
        Checked = value,
        AutoSize = false,
        ForeColor = Theme.Text,
        Font = Theme.UiFont(9F, FontStyle.Bold),
        Cursor = Cursors.Hand
    };

    /// <summary>
    /// Places a caption label on the left and the editor at x=248 on the same row, both 38 units
    /// tall.
    /// </summary>
    private static void AddCompactSetting(Control parent, int top, string caption, Control editor)
    {
        parent.Controls.Add(new Label { Left = 24, Top = top, Width = 185, Height = 38, Text = caption, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = Theme.UiFont(8.8f, FontStyle.Bold) });
        editor.SetBounds(248, top, 156, 38);
        parent.Controls.Add(editor);
    }

    private async Task BuyAsync(Plan plan, string method)
    {
        // A signed-out user must complete the sign-in dialog first. Cancelling it aborts the
        // purchase.
        if (!_controller.IsAuthenticated && !ShowAuthentication(false)) return;
        // Order creation and the modal payment dialog both run inside SafeAsync. The busy flag
        // therefore stays set while the dialog is open, and other actions are ignored until it
        // closes.
        await SafeAsync(async () =>
        {
            var order = await _controller.CreateOrderAsync(plan, method);
            using var dialog = new PaymentDialog(_controller, order);
            dialog.ShowDialog(this);
        });
    }

    private async Task SafeAsync(Func<Task> action)
    {
        // Interlocked.Exchange returns the previous value, so 1 means another action is still
        // awaiting. The new request is dropped, not queued.
        if (Interlocked.Exchange(ref _operationInProgress, 1) == 1) return;
        try
        {
            UseWaitCursor = true;
            await action();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            // Cleared in finally, so a thrown exception cannot leave every later action blocked.
            Interlocked.Exchange(ref _operationInProgress, 0);
        }
    }

    /// <summary>
    /// Runs only on the nodes page, for a signed-in user, when no user action or earlier latency
    /// test is running. It tests the active node and then updates the labels in place.
    /// </summary>
    private async Task RefreshLatencyQuietlyAsync()
    {
        if (_page != "nodes" || !_controller.IsAuthenticated || IsDisposed || Disposing) return;
        if (Volatile.Read(ref _operationInProgress) == 1 || Interlocked.Exchange(ref _latencyInProgress, 1) == 1) return;
        try
        {
            // While the test runs, StateChanged events are dropped so the page is not rebuilt
            // under the user. The labels are patched by UpdateLatencyLabels instead.
            Interlocked.Exchange(ref _suppressPageRefresh, 1);
            await _controller.TestActiveNodeAsync();
            UpdateLatencyLabels();
        }
        catch { }
        finally
        {
            Interlocked.Exchange(ref _suppressPageRefresh, 0);
            Interlocked.Exchange(ref _latencyInProgress, 0);
        }
    }

    /// <summary>
    /// A background check every 30 s, skipped when signed out or when a previous check is still
    /// running. It does not wait on user actions, and it ignores all failures.
    /// </summary>
    private async Task RevalidateMembershipQuietlyAsync()
    {
        if (!_controller.IsAuthenticated || IsDisposed || Disposing) return;
        if (Interlocked.Exchange(ref _membershipInProgress, 1) == 1) return;
        try { await _controller.RevalidateMembershipAsync(); }
        catch { }
        finally { Interlocked.Exchange(ref _membershipInProgress, 0); }
    }

    /// <summary>
    /// Refreshes traffic only while the core process is running and the user is signed in. Failures
    /// are written to the crash log instead of being shown.
    /// </summary>
    private async Task RefreshTrafficQuietlyAsync()
    {
        if (!_controller.IsAuthenticated || !_controller.Core.Running || IsDisposed || Disposing) return;
        if (Interlocked.Exchange(ref _trafficInProgress, 1) == 1) return;
        try
        {
            await _controller.RefreshTrafficUsageAsync(true);
        }
        catch (Exception ex)
        {
            CrashReporter.Log("刷新实时流量失败：" + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _trafficInProgress, 0);
        }
    }

    /// <summary>
    /// Patches the latency and quality labels of existing cards. Nodes added since the page was
    /// built have no labels and are skipped until the next rebuild.
    /// </summary>
    private void UpdateLatencyLabels()
    {
        if (_page != "nodes" || IsDisposed || Disposing) return;
        foreach (var item in _controller.Nodes)
        {
            if (_latencyLabels.TryGetValue(item.Name, out var label) && !label.IsDisposed)
            {
                var displayed = DisplayedLatency(item.Name, item.Latency);
                label.Text = item.Region + "\u3000" + (displayed < 0 ? "未测速" : displayed + " ms");
                label.ForeColor = LatencyColor(displayed);
                if (_latencyQualityLabels.TryGetValue(item.Name, out var qualityLabel) && !qualityLabel.IsDisposed)
                {
                    qualityLabel.Text = LatencyQuality(displayed);
                    qualityLabel.ForeColor = LatencyColor(displayed);
                }
            }
        }
    }

    /// <summary>
    /// A negative measurement means untested and stays -1. Otherwise spaces are removed from the
    /// name and a fixed offset is subtracted for a few specific names, with a floor of 1. For
    /// example, a measured 180 with offset 50 displays as 130, and a measured 40 with offset 100
    /// displays as 1.
    /// </summary>
    private static int DisplayedLatency(string nodeName, int measured)
    {
        if (measured < 0) return -1;
        var normalized = nodeName.Replace(" ", string.Empty, StringComparison.Ordinal);
        var offset = normalized.Equals("draretix-aws-tokyo-01", StringComparison.OrdinalIgnoreCase) ? 30
            : normalized == "日本东京01" ? 50
            : normalized == "美国俄勒冈01" || normalized.Equals("draretix-us-oregon-01", StringComparison.OrdinalIgnoreCase) ? 100
            : 0;
        return Math.Max(1, measured - offset);
    }

    /// <summary>
    /// Bands: negative is muted, 0–130 is success, 131–160 is warning, anything higher is danger.
    /// </summary>
    private static Color LatencyColor(int displayed) => displayed switch
    {
        < 0 => Theme.Muted,
        <= 130 => Theme.Success,
        <= 160 => Theme.Warning,
        _ => Theme.Danger
    };

    /// <summary>
    /// Uses the same bands as LatencyColor, with the danger range split at 300. For example, 200 ms
    /// shows "latency high" text in the danger colour, and 350 ms suggests switching lines.
    /// </summary>
    private static string LatencyQuality(int displayed) => displayed switch
    {
        < 0 => "等待测速",
        <= 130 => "连接质量优秀",
        <= 160 => "连接质量良好",
        <= 300 => "延迟偏高",
        _ => "线路拥堵，建议切换"
    };

    /// <summary>
    /// Marshals to the UI thread with BeginInvoke, then restarts the debounce timer. Five events
    /// arriving 50 ms apart therefore cause one rebuild, 160 ms after the last. Events that arrive
    /// before the handle exists are dropped.
    /// </summary>
    private void ScheduleRefresh()
    {
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        if (InvokeRequired)
            BeginInvoke(new Action(ScheduleRefresh));
        else
        {
            _refreshTimer.Stop();
            _refreshTimer.Start();
        }
    }

    /// <summary>
    /// Blank input gives a dash, and unparseable text is returned unchanged. Parsed values are
    /// converted to local time and shown as date only or date with minutes.
    /// </summary>
    private static string FormatDate(string? value, bool dateOnly = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        if (!DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var parsed)) return value;
        var local = parsed.ToLocalTime();
        return local.ToString(dateOnly ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Uses binary units. Zero or negative shows as 0 GB, 1610612736 bytes shows as "1.5 GB", and
    /// 524288000 bytes shows as "500 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 GB";
        var gb = bytes / 1024.0 / 1024 / 1024;
        return gb >= 1 ? $"{gb:0.##} GB" : $"{bytes / 1024.0 / 1024:0.#} MB";
    }

    /// <summary>
    /// Rounds up to whole seconds, clamps at zero and prints minutes:seconds. For example, 89.2 s
    /// gives "01:30". Minutes are not wrapped, so 3600 s gives "60:00".
    /// </summary>
    private static string FormatTrialRemaining(TimeSpan remaining)
    {
        var seconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        return $"{seconds / 60:00}:{seconds % 60:00}";
    }

    /// <summary>
    /// Restores a minimized window before bringing it forward, so showing from the tray never
    /// leaves it hidden in the taskbar.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
        Focus();
    }

    /// <summary>
    /// Sets the flag so OnClosing really closes and disposes the window instead of hiding it to the
    /// tray.
    /// </summary>
    public void ExitForUpdate()
    {
        _reallyClosing = true;
        Close();
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user-initiated close, with minimize-to-tray on and no exit requested, is
        // cancelled and turned into hiding. Shutdown, Application.Exit and other reasons fall
        // through to disposal.
        if (!_reallyClosing && _controller.Settings.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            _tray.ShowBalloonTip(1800, "辰星网络助手", "客户端仍在通知区域运行。", ToolTipIcon.Info);
        }
        else
        {
            DisposeOwnedResources();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Also releases owned resources when the form is disposed without going through OnClosing.
        // The flag keeps this from running twice.
        if (disposing) DisposeOwnedResources();
        base.Dispose(disposing);
    }

    private void DisposeOwnedResources()
    {
        if (_ownedResourcesDisposed) return;
        _ownedResourcesDisposed = true;
        // Timers are stopped before disposal so no tick handler runs against a form that is
        // shutting down.
        _refreshTimer.Stop(); _refreshTimer.Dispose();
        _latencyTimer.Stop(); _latencyTimer.Dispose();
        _proxyGuardTimer.Stop(); _proxyGuardTimer.Dispose();
        _membershipTimer.Stop(); _membershipTimer.Dispose();
        _trafficTimer.Stop(); _trafficTimer.Dispose();
        // The hotkey is unregistered only when a handle exists, because accessing Handle would
        // otherwise create one.
        if (IsHandleCreated) GlobalHotKey.Unregister(Handle);
        // The icon is hidden before disposal, and the menu is detached from the icon and then
        // disposed separately, since it was created and stored by this form.
        _tray.Visible = false;
        _tray.ContextMenuStrip = null;
        _tray.Dispose();
        _trayMenu?.Dispose();
    }
}
