/*
 * Runs the controller workbench window for one logged-in session. The constructor builds the
 * layout, wires the handlers and fills the labels from the session; Load then starts the polling
 * timers, connects voice and does a first refresh. Traffic, inbox and ping are each polled on
 * their own timer, and a busy flag per poll makes a tick skip while the previous request is still
 * pending. Traffic results drive the grid, the recipient list and the radar together through
 * RenderTraffic. Typed and quick-button messages both leave through SendAsync. A rejected token or
 * repeated ping failures go through HandleConnectionLostAsync, which clears the token, sets
 * NeedsRelogin and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalreLor;

/// <summary>
/// The token string is the shared on/off switch: the polling, quick-command and send methods all
/// return early once it is empty.
/// </summary>
public sealed class AtcForm : System.Windows.Forms.Form {
    /// <summary>
    /// A non-empty environment variable wins; an empty or missing one falls back to the built-in
    /// default. The same value is shown in the status bar at startup and in the first log line.
    /// </summary>
    internal static readonly string DefaultBaseUrl = Environment.GetEnvironmentVariable("JALRELOR_API_URL") is { Length: > 0 } url ? url : "https://ctrl.rentatra.example";

    /// <summary>
    /// One API client lives for the whole form. FormClosing disposes it only after the logout task
    /// finishes.
    /// </summary>
    private readonly AtcApi _api = new(DefaultBaseUrl, AtcApi.OriginIp);
    /// <summary>
    /// Traffic and inbox poll every 3 s and ping every 5 s. All three timers are stopped both in
    /// FormClosing and in HandleConnectionLostAsync.
    /// </summary>
    private readonly System.Windows.Forms.Timer _trafficTimer = new() { Interval = 3000 };
    private readonly System.Windows.Forms.Timer _inboxTimer = new() { Interval = 3000 };
    private readonly System.Windows.Forms.Timer _pingTimer = new() { Interval = 5000 };

    /// <summary>
    /// The seat supplies the window title, the callsign sent with the voice token request, the
    /// sender name in the send log, and the airport used to build tower and handoff phrases in
    /// quick commands.
    /// </summary>
    private AtcSeat _currentSeat;
    private VoiceInfo _voice;
    private readonly AtcVoiceClient _voiceClient;
    private RadarAirport _radarAirport;
    private RadarScope _radarScope;
    /// <summary>
    /// Each busy flag is set before its awaited request and cleared in finally, even when the
    /// request throws. A timer tick that arrives while a request is still pending therefore returns
    /// at once instead of starting a second request.
    /// </summary>
    private bool _trafficBusy;
    private bool _inboxBusy;
    private bool _pingBusy;
    /// <summary>
    /// Checked by both ToggleVoiceAsync and ConnectVoiceAsync, so a second click or the Load-time
    /// connect cannot start a parallel connection attempt.
    /// </summary>
    private bool _voiceBusy;
    /// <summary>记录 F10 是否被按住，避免按键连发重复开麦。</summary>
    private bool _f10Held;
    /// <summary>
    /// Every 550 ms tick flips _emergencyOn and repaints only the emergency rows, which makes those
    /// rows blink.
    /// </summary>
    private readonly System.Windows.Forms.Timer _emergencyTimer = new() { Interval = 550 };
    /// <summary>
    /// A successful ping or traffic refresh resets this to 0; only ping failures increase it. At 3,
    /// the session is treated as lost. Example: ping fails, ping fails, traffic succeeds, so the
    /// count is back to 0 and two more ping failures are not enough.
    /// </summary>
    private int _apiFailures;
    /// <summary>
    /// Starts true so emergency rows first appear in the bright red and white style until the first
    /// blink tick.
    /// </summary>
    private bool _emergencyOn = true;
    /// <summary>
    /// Set once by HandleConnectionLostAsync. It blocks a second run of that method and makes
    /// FormClosing skip the logout call.
    /// </summary>
    private bool _sessionLost;

    /// <summary>连接异常需要返回登录页。</summary>
    public bool NeedsRelogin { get; private set; }

    // Controls
    private readonly System.Windows.Forms.Button _btnVoice = new();
    private readonly System.Windows.Forms.Button _btnQuit = new();
    private readonly System.Windows.Forms.Label _lblAccount = new();
    private readonly System.Windows.Forms.Label _lblSeat = new();
    private readonly System.Windows.Forms.Label _lblStatus = new();
    private readonly System.Windows.Forms.Label _lblVoice = new();
    private readonly System.Windows.Forms.Label _lblClock = new();
    private readonly System.Windows.Forms.DataGridView _grid = new();
    private readonly RadarPanel _radar = new();
    private readonly System.Windows.Forms.TextBox _txtFilter = new();
    private readonly System.Windows.Forms.TextBox _txtDetail = new();
    private readonly System.Windows.Forms.TextBox _txtLog = new();
    private readonly System.Windows.Forms.ComboBox _cboTo = new();
    private readonly System.Windows.Forms.TextBox _txtMessage = new();
    private readonly System.Windows.Forms.Button _btnSend = new();
    private readonly System.Windows.Forms.Label _lblInbox = new();
    private readonly System.Windows.Forms.StatusStrip _status = new();
    private readonly System.Windows.Forms.ToolStripStatusLabel _statusSeat = new();
    private readonly System.Windows.Forms.ToolStripStatusLabel _statusTraffic = new();
    private readonly System.Windows.Forms.ToolStripStatusLabel _statusVoice = new();
    private readonly System.Windows.Forms.ToolStripStatusLabel _statusPing = new();
    private readonly System.Windows.Forms.ToolStripStatusLabel _statusApi = new();

    // Data
    private string _token = "";
    private string _account = "";
    /// <summary>
    /// Sent together with the seat callsign to obtain a voice token in ConnectVoiceAsync.
    /// </summary>
    private string _voicePassword = "";
    /// <summary>
    /// The constructor never leaves this empty, so the callsign list in the labels always has at
    /// least one entry.
    /// </summary>
    private List<AtcSeat> _seats = new();
    /// <summary>
    /// Holds the last unfiltered server list. The filter box is applied only when rendering, so
    /// changing the filter needs no new request.
    /// </summary>
    private List<TrafficItem> _traffic = new();
    /// <summary>
    /// Remembers each inbox message already written to the log. Because the whole inbox is fetched
    /// on every poll, this keeps each message from being logged more than once.
    /// </summary>
    private readonly HashSet<string> _inboxKeys = new();
    /// <summary>
    /// MinValue makes the first traffic error always pass the 10-second log throttle.
    /// </summary>
    private DateTime _lastTrafficError = DateTime.MinValue;

    /// <summary>
    /// Matches the borderless, maximized state set in the constructor. ToggleFullScreen flips it.
    /// </summary>
    private bool _fullScreen = true;
    private System.Drawing.Size _windowedSize = new(1360, 860);

    public AtcForm(LoginSession session) {
        _token = session.Token;
        _currentSeat = session.Seat;
        // Falls back to a one-element list holding the session seat when the session has no seat
        // list.
        _seats = session.Seats.Count > 0 ? new List<AtcSeat>(session.Seats) : new List<AtcSeat> { session.Seat };
        _voice = session.Voice;
        _voicePassword = session.Password;
        _account = session.AccountName;
        // Voice client messages are written through the same timestamped log as the rest of the
        // form.
        _voiceClient = new AtcVoiceClient(AppendLog);
        Text = $"JalreLor · {_currentSeat.Callsign}";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        MinimumSize = new System.Drawing.Size(1180, 720);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        // KeyPreview lets the form's KeyDown and KeyUp see F10, F11 and Esc even while a text box
        // or the grid has focus.
        KeyPreview = true;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.UiFont;
        // The token is set on the client before Load can start any request.
        _api.SetToken(session.Token);

        // Order matters. BuildUi creates the labels and BuildStatusBar writes placeholder texts;
        // ApplySession must run afterwards so the session values overwrite those placeholders
        // instead of being reset by them.
        BuildUi();
        WireEvents();
        ApplySession();
    }

    private void BuildUi() {
        var content = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Theme.Bg };

        var top = BuildTopBar();
        // 高度须覆盖 topbar 全部控件（标题与呼号行）；过矮会导致呼号被挡住。
        top.Dock = System.Windows.Forms.DockStyle.Top;
        top.Height = 104;

        var bottom = BuildComposerArea();
        bottom.Dock = System.Windows.Forms.DockStyle.Bottom;
        bottom.Height = 292;

        var main = BuildMainArea();
        main.Dock = System.Windows.Forms.DockStyle.Fill;
        main.Name = "MainArea";

        // Docked controls are laid out from the last added to the first. Adding the Fill area
        // first lets the Top and Bottom bars claim their edges before the main area takes the
        // remaining space.
        content.Controls.Add(main);
        content.Controls.Add(bottom);
        content.Controls.Add(top);
        content.Name = "Content";
        bottom.Name = "Bottom";
        top.Name = "Top";

        BuildStatusBar();
        Controls.Add(content);
        // The status strip is added after the content panel, so it claims the bottom edge first
        // and the content fills what is left above it.
        Controls.Add(_status);
    }

    /// <summary>
    /// Copies the session into the visible labels. The voice button is enabled only when the seat
    /// has a voice URL.
    /// </summary>
    private void ApplySession() {
        // With two seats, the seat label reads like "A / B". The same joined text is used in the
        // status bar and in the log.
        var callsigns = string.Join(" / ", _seats.Select(s => s.Callsign));
        _lblAccount.Text = "账号：" + (string.IsNullOrWhiteSpace(_account) ? "已登录" : _account);
        _lblSeat.Text = $"席位：{callsigns}";
        _lblStatus.Text = $"在线 · {_seats.Count} 席位";
        _lblStatus.ForeColor = Theme.Green;
        // With no voice info or a blank URL, the button stays disabled and the labels say no
        // frequency is configured.
        _btnVoice.Enabled = _voice != null && !string.IsNullOrWhiteSpace(_voice.Url);
        _btnVoice.Text = "连接语音";
        _lblVoice.Text = _voice == null ? "语音：该席位未配置频率" : $"语音：{_voice.Freq} MHz · {_voice.Channel}";
        _lblVoice.ForeColor = Theme.Muted;
        _statusSeat.Text = $"席位：{callsigns}";
        _statusVoice.Text = _voice == null ? "语音：无席位频率" : $"语音：{_voice.Freq} MHz";
        AppendLog($"已进入席位：{callsigns}（{_currentSeat?.Airport}）");
        AppendLog("语音提示：默认扬声器开、麦克风关；按住 F10 说话，松开闭麦。");
    }

    /// <summary>
    /// Leaving full screen switches to a sizable 1360×860 window centered on screen. Entering it
    /// stores the current Size in _windowedSize and returns to borderless maximized.
    /// </summary>
    private void ToggleFullScreen() {
        if (_fullScreen) {
            _windowedSize = new System.Drawing.Size(1360, 860);
            _fullScreen = false;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            Size = _windowedSize;
            CenterToScreen();
        } else {
            _windowedSize = Size;
            _fullScreen = true;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
        }
    }

    private System.Windows.Forms.Control BuildTopBar() {
        var top = new System.Windows.Forms.Panel {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = Theme.Panel,
            Padding = new System.Windows.Forms.Padding(0)
        };
        // Draws a one-pixel border along the bottom edge. The line sits at Height - 1 so it stays
        // inside the panel's client area.
        top.Paint += (_, e) => {
            using var pen = new System.Drawing.Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1);
        };

        // 标题区（左上）
        var title = new System.Windows.Forms.Label {
            Text = "RENTATRA  ATC",
            AutoSize = false,
            Font = new System.Drawing.Font("Microsoft YaHei UI", 15F, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new System.Drawing.Point(16, 6),
            Size = new System.Drawing.Size(300, 28)
        };
        var subtitle = new System.Windows.Forms.Label {
            Text = "管制工作台 · 账号登录后选择席位 · F10 按住说话 / 松开闭麦 · F11 窗口化全屏 / Esc 还原",
            AutoSize = false,
            ForeColor = Theme.Muted,
            Location = new System.Drawing.Point(18, 36),
            Size = new System.Drawing.Size(620, 24)
        };
        top.Controls.Add(title);
        top.Controls.Add(subtitle);

        // 第二行：账号 / 席位 / 范围（左下，不与按钮重叠）
        _lblAccount.AutoSize = false;
        _lblAccount.AutoEllipsis = false;
        _lblAccount.ForeColor = Theme.Muted;
        _lblAccount.Location = new System.Drawing.Point(18, 66);
        _lblAccount.Size = new System.Drawing.Size(300, 22);
        _lblAccount.Text = "账号：—";

        _lblSeat.AutoSize = false;
        _lblSeat.AutoEllipsis = false;
        _lblSeat.ForeColor = Theme.Text;
        _lblSeat.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Bold);
        _lblSeat.Location = new System.Drawing.Point(340, 66);
        _lblSeat.Size = new System.Drawing.Size(300, 22);
        _lblSeat.Text = "席位：—";

        _lblStatus.AutoSize = false;
        _lblStatus.AutoEllipsis = false;
        _lblStatus.ForeColor = Theme.Green;
        _lblStatus.Location = new System.Drawing.Point(640, 66);
        _lblStatus.Size = new System.Drawing.Size(210, 22);
        _lblStatus.Text = "在线";

        // 右侧动作区（右上）
        _lblVoice.AutoSize = false;
        _lblVoice.AutoEllipsis = false;
        _lblVoice.ForeColor = Theme.Muted;
        _lblVoice.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        _lblVoice.Location = new System.Drawing.Point(860, 36);
        _lblVoice.Size = new System.Drawing.Size(320, 24);
        _lblVoice.Text = "语音：—";

        // The initial Location uses the panel's width before it is docked. The Resize handler
        // below sets the real position once the bar gets its final size.
        var actions = new System.Windows.Forms.FlowLayoutPanel {
            BackColor = Theme.Panel,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = false,
            Size = new System.Drawing.Size(220, 34),
            Location = new System.Drawing.Point(top.Width - 236, 64),
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right
        };
        _btnQuit.Text = "关闭客户端";
        _btnQuit.Size = new System.Drawing.Size(110, 30);
        StyleButton(_btnQuit, Theme.Panel2, Theme.Muted);
        _btnQuit.Margin = new System.Windows.Forms.Padding(6, 0, 0, 0);

        _btnVoice.Text = "连接语音";
        _btnVoice.Size = new System.Drawing.Size(96, 30);
        StyleButton(_btnVoice, Theme.Panel2, Theme.Text);
        _btnVoice.Margin = new System.Windows.Forms.Padding(0, 0, 0, 0);
        // With RightToLeft flow, the first control added (quit) sits at the far right and the
        // voice button sits to its left.
        actions.Controls.Add(_btnQuit);
        actions.Controls.Add(_btnVoice);

        _lblClock.AutoSize = true;
        _lblClock.ForeColor = Theme.Muted;
        _lblClock.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        _lblClock.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        _lblClock.Location = new System.Drawing.Point(top.Width - 150, 10);
        _lblClock.Text = "UTC " + DateTime.UtcNow.ToString("HH:mm:ss");

        top.Controls.AddRange(new System.Windows.Forms.Control[] { _lblAccount, _lblSeat, _lblStatus, _lblVoice, actions, _lblClock });
        // Raises the three info labels above their siblings so they are drawn on top wherever the
        // bounds overlap.
        _lblAccount.BringToFront();
        _lblSeat.BringToFront();
        _lblStatus.BringToFront();

        // Keeps the action buttons and the voice label right-aligned 16 px from the edge. For
        // example, at width 1600 the buttons start at 1600 - 220 - 16 = 1364. Math.Max keeps the
        // buttons and the voice label at least 18 px from the left and the clock at x ≥ 900 on
        // narrow bars.
        top.Resize += (_, _) => {
            actions.Left = Math.Max(18, top.Width - actions.Width - 16);
            actions.Top = 64;
            _lblVoice.Left = Math.Max(18, top.Width - _lblVoice.Width - 16);
            _lblVoice.Top = 36;
            _lblClock.Left = Math.Max(900, top.Width - 150);
            _lblClock.Top = 10;
        };

        return top;
    }

    private System.Windows.Forms.Control BuildMainArea() {
        var wrapper = new System.Windows.Forms.TableLayoutPanel {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Bg,
            Padding = new System.Windows.Forms.Padding(0)
        };
        // Splits the main area 64 % for radar and grid, 36 % for the detail pane.
        wrapper.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 64));
        wrapper.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 36));
        wrapper.Name = "MainTable";

        // left pane
        var left = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Theme.Bg };
        left.Name = "LeftPane";

        var toolbar = new System.Windows.Forms.Panel {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 38,
            BackColor = Theme.Bg
        };
        var searchLabel = new System.Windows.Forms.Label {
            Text = "雷达 / 航班态势",
            AutoSize = true,
            Font = Theme.UiFontBold,
            ForeColor = Theme.Text,
            Location = new System.Drawing.Point(2, 9)
        };
        _txtFilter.Location = new System.Drawing.Point(150, 5);
        _txtFilter.Size = new System.Drawing.Size(190, 26);
        _txtFilter.BackColor = Theme.Panel2;
        _txtFilter.ForeColor = Theme.Text;
        _txtFilter.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        _txtFilter.PlaceholderText = "呼号 / 机场 / 阶段过滤";
        toolbar.Controls.Add(searchLabel);
        toolbar.Controls.Add(_txtFilter);

        ConfigureGrid();
        var mapHost = new System.Windows.Forms.TableLayoutPanel {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Theme.Bg,
            Margin = new System.Windows.Forms.Padding(0),
            Padding = new System.Windows.Forms.Padding(0)
        };
        // Inside the left pane, the radar takes 56 % of the height and the grid below it 44 %.
        mapHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 56));
        mapHost.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 44));
        _radar.Dock = System.Windows.Forms.DockStyle.Fill;
        _radar.Margin = new System.Windows.Forms.Padding(0);
        _grid.Margin = new System.Windows.Forms.Padding(0);
        mapHost.Controls.Add(_radar, 0, 0);
        mapHost.Controls.Add(_grid, 0, 1);
        // The Fill host is added before the Top toolbar, so the toolbar is docked first and the
        // host takes the remaining height.
        left.Controls.Add(mapHost);
        left.Controls.Add(toolbar);

        // right pane
        wrapper.Controls.Add(left, 0, 0);
        var right = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Theme.Bg };
        right.Name = "RightPane";
        var detailTitle = new System.Windows.Forms.Label {
            Text = "航班详情 / 计划",
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 38,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Font = Theme.UiFontBold,
            ForeColor = Theme.Text,
            Padding = new System.Windows.Forms.Padding(2, 0, 0, 0)
        };
        _txtDetail.Multiline = true;
        _txtDetail.ReadOnly = true;
        _txtDetail.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        _txtDetail.Dock = System.Windows.Forms.DockStyle.Fill;
        _txtDetail.BackColor = Theme.Panel;
        _txtDetail.ForeColor = Theme.Text;
        _txtDetail.BorderStyle = System.Windows.Forms.BorderStyle.None;
        _txtDetail.Font = new System.Drawing.Font("Consolas", 9.5F);
        _txtDetail.Padding = new System.Windows.Forms.Padding(10);
        // Placeholder text until a row is selected. RenderTraffic replaces it when there is no
        // traffic, and UpdateDetail replaces it when a row is selected.
        _txtDetail.Text = "选择左侧航班查看详情。\r\n\r\n客户端通过 /api/ctrl/traffic 获取场内/全网航空器，\r\n计划、航路、距离、阶段由服务端统一计算。";
        right.Controls.Add(_txtDetail);
        right.Controls.Add(detailTitle);
        wrapper.Controls.Add(right, 1, 0);

        return wrapper;
    }

    private System.Windows.Forms.Control BuildComposerArea() {
        var panel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Theme.Panel, Padding = new System.Windows.Forms.Padding(0) };
        panel.Paint += (_, e) => {
            using var pen = new System.Drawing.Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, 0, panel.Width, 0);
        };

        _txtLog.Multiline = true;
        _txtLog.ReadOnly = true;
        _txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        _txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
        _txtLog.BackColor = Theme.Panel;
        _txtLog.ForeColor = Theme.Text;
        _txtLog.BorderStyle = System.Windows.Forms.BorderStyle.None;
        _txtLog.Font = new System.Drawing.Font("Consolas", 9F);
        _txtLog.Padding = new System.Windows.Forms.Padding(14, 10, 8, 8);

        var composer = new System.Windows.Forms.Panel {
            Dock = System.Windows.Forms.DockStyle.Right,
            Width = 380,
            BackColor = Theme.Panel2,
            Padding = new System.Windows.Forms.Padding(10)
        };
        var toLabel = new System.Windows.Forms.Label { Text = "发送到", AutoSize = true, ForeColor = Theme.Muted, Location = new System.Drawing.Point(10, 10) };
        _cboTo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
        _cboTo.Location = new System.Drawing.Point(10, 30);
        _cboTo.Size = new System.Drawing.Size(340, 26);
        _cboTo.BackColor = Theme.Panel;
        _cboTo.ForeColor = Theme.Text;
        _cboTo.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        // "*" is the broadcast recipient. SendAsync also falls back to "*" when the recipient box
        // is blank.
        _cboTo.Items.Add("*");
        _txtMessage.Multiline = true;
        _txtMessage.ScrollBars = System.Windows.Forms.ScrollBars.None;
        _txtMessage.WordWrap = true;
        _txtMessage.Location = new System.Drawing.Point(10, 66);
        _txtMessage.Size = new System.Drawing.Size(340, 62);
        _txtMessage.BackColor = Theme.Panel;
        _txtMessage.ForeColor = Theme.Text;
        _txtMessage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        _txtMessage.PlaceholderText = "给机组发指令，例如：XWY1001 左转航向 180";
        _txtMessage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;

        _btnSend.Text = "发送";
        _btnSend.Location = new System.Drawing.Point(10, 136);
        _btnSend.Size = new System.Drawing.Size(340, 32);
        _btnSend.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        StyleButton(_btnSend, Theme.Accent, System.Drawing.Color.FromArgb(8, 30, 38));

        _lblInbox.AutoSize = true;
        _lblInbox.ForeColor = Theme.Muted;
        _lblInbox.Location = new System.Drawing.Point(10, 172);
        _lblInbox.Text = "收件箱 0 条 · * 为广播";

        composer.Controls.AddRange(new System.Windows.Forms.Control[] { toLabel, _cboTo, _txtMessage, _btnSend, _lblInbox });
        // Sizes the recipient box, message box and send button to the composer width minus its 10
        // px padding on each side, never narrower than 200 px.
        composer.Resize += (_, _) => {
            var w = Math.Max(200, composer.Width - 20);
            _cboTo.Width = w;
            _txtMessage.Width = w;
            _btnSend.Width = w;
        };

        // quick buttons
        var quickWrap = new System.Windows.Forms.Panel {
            Dock = System.Windows.Forms.DockStyle.Top,
            Height = 96,
            BackColor = Theme.Panel2,
            Padding = new System.Windows.Forms.Padding(0)
        };
        var quickLabel = new System.Windows.Forms.Label {
            Text = "常用指令",
            AutoSize = false,
            ForeColor = Theme.Muted,
            Location = new System.Drawing.Point(12, 8),
            Size = new System.Drawing.Size(78, 24)
        };
        var quickFlow = new System.Windows.Forms.FlowLayoutPanel {
            Location = new System.Drawing.Point(96, 4),
            Size = new System.Drawing.Size(quickWrap.Width - 108, 84),
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
            BackColor = Theme.Panel2,
            WrapContents = true,
            AutoScroll = false,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Padding = new System.Windows.Forms.Padding(0, 1, 0, 1)
        };
        quickWrap.Controls.Add(quickLabel);
        quickWrap.Controls.Add(quickFlow);
        // Keeps the button flow panel 108 px narrower than its wrapper, leaving room for the label
        // column on the left, with a 200 px minimum.
        quickWrap.Resize += (_, _) => {
            quickFlow.Width = Math.Max(200, quickWrap.Width - 108);
        };

        // Each kind string must match a case in RunQuickCommandAsync. An unmatched kind hits the
        // default case and sends nothing.
        AddQuickButton(quickFlow, "推出许可", "pushback");
        AddQuickButton(quickFlow, "滑行至跑道", "taxi");
        AddQuickButton(quickFlow, "进跑道等待", "lineup");
        AddQuickButton(quickFlow, "可以起飞", "takeoff");
        AddQuickButton(quickFlow, "上升高度", "climb");
        AddQuickButton(quickFlow, "下降高度", "descend");
        AddQuickButton(quickFlow, "保持高度", "hold");
        AddQuickButton(quickFlow, "指定航向", "heading");
        AddQuickButton(quickFlow, "指定速度", "speed");
        AddQuickButton(quickFlow, "直飞航路点", "direct");
        AddQuickButton(quickFlow, "应答机识别", "squawk");
        AddQuickButton(quickFlow, "进近许可", "approach");
        AddQuickButton(quickFlow, "可以落地", "landing");
        AddQuickButton(quickFlow, "复飞", "goaround");
        AddQuickButton(quickFlow, "报告状态", "report");
        AddQuickButton(quickFlow, "联系地面", "contactGnd");
        AddQuickButton(quickFlow, "联系塔台", "contactTwr");
        AddQuickButton(quickFlow, "联系区调", "contact");
        AddQuickButton(quickFlow, "复诵正确", "readback");
        AddQuickButton(quickFlow, "取消指令", "cancel");
        AddQuickButton(quickFlow, "稍等", "standby");

        // The log is added first and the Top quick-button strip last. The strip is therefore
        // docked first across the full width, then the composer takes the right side below it, and
        // the log fills the rest.
        panel.Controls.Add(_txtLog);
        panel.Controls.Add(composer);
        panel.Controls.Add(quickWrap);
        return panel;
    }

    /// <summary>
    /// The button's Tag stores the kind string. A click awaits RunQuickCommandAsync with that kind.
    /// </summary>
    private void AddQuickButton(System.Windows.Forms.FlowLayoutPanel parent, string label, string kind) {
        var button = new System.Windows.Forms.Button {
            Text = label,
            Tag = kind,
            Size = new System.Drawing.Size(104, 27),
            Margin = new System.Windows.Forms.Padding(3, 2, 3, 2)
        };
        StyleButton(button, Theme.Panel, Theme.Text);
        button.Click += async (_, _) => await RunQuickCommandAsync(kind);
        parent.Controls.Add(button);
    }

    private void BuildStatusBar() {
        _status.BackColor = Theme.Panel2;
        _status.ForeColor = Theme.Muted;
        _status.SizingGrip = false;
        _status.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            _statusSeat,
            new System.Windows.Forms.ToolStripSeparator(),
            _statusTraffic,
            new System.Windows.Forms.ToolStripSeparator(),
            _statusVoice,
            new System.Windows.Forms.ToolStripSeparator(),
            _statusPing,
            new System.Windows.Forms.ToolStripSeparator(),
            _statusApi
        });
        _statusSeat.Text = "席位：未登录";
        _statusTraffic.Text = "航班：0";
        _statusVoice.Text = "语音：未连接";
        _statusPing.Text = "延时：—";
        _statusApi.Text = DefaultBaseUrl;
        // Spring makes the API label absorb the leftover width of the strip, so its right-aligned
        // text sits at the far right.
        _statusApi.Spring = true;
        _statusApi.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
    }

    /// <summary>
    /// Sets up a read-only, single-row-selection grid that RenderTraffic rebuilds on every refresh.
    /// </summary>
    private void ConfigureGrid() {
        _grid.Dock = System.Windows.Forms.DockStyle.Fill;
        _grid.BackgroundColor = Theme.Bg;
        _grid.BorderStyle = System.Windows.Forms.BorderStyle.None;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        // Columns are defined by hand because rows are added as positional value arrays, not
        // data-bound.
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        _grid.ColumnHeadersHeight = 30;
        _grid.RowTemplate.Height = 28;
        _grid.GridColor = Theme.Border;
        _grid.DefaultCellStyle.BackColor = Theme.Panel;
        _grid.DefaultCellStyle.ForeColor = Theme.Text;
        _grid.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(38, 71, 91);
        _grid.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.White;
        _grid.DefaultCellStyle.Font = Theme.UiFontSmall;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Panel2;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Muted;
        _grid.ColumnHeadersDefaultCellStyle.Font = Theme.UiFontSmall;
        _grid.EnableHeadersVisualStyles = false;
        // The column order here must match the order of the values passed to Rows.Add in
        // RenderTraffic; otherwise values land under the wrong headers. Non-sortable columns keep
        // the emergency-then-distance order set by RenderTraffic.
        AddColumn("callsign", "呼号", 86, 1.1F);
        AddColumn("flight", "航班", 74, 0.9F);
        AddColumn("phase", "阶段", 54, 0.8F);
        AddColumn("dist", "距离km", 64, 0.8F);
        AddColumn("alt", "高度ft", 64, 0.8F);
        AddColumn("gs", "速度kt", 64, 0.8F);
        AddColumn("plan", "计划", 120, 1.5F);
        AddColumn("type", "机型", 66, 0.8F);
        AddColumn("route", "航路", 145, 2F);
        AddColumn("scope", "范围", 48, 0.7F);
    }

    private void AddColumn(string name, string header, int width, float fillWeight) {
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn {
            Name = name,
            HeaderText = header,
            Width = width,
            FillWeight = fillWeight,
            SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable,
            ReadOnly = true
        });
    }

    private void WireEvents() {
        Load += async (_, _) => await OnLoadAsync();
        _btnVoice.Click += async (_, _) => await ToggleVoiceAsync();
        // A deliberate quit leaves NeedsRelogin false. Only HandleConnectionLostAsync sets it to
        // true.
        _btnQuit.Click += (_, _) => {
            NeedsRelogin = false;
            Close();
        };
        _btnSend.Click += async (_, _) => await SendAsync();
        // Every keystroke in the filter box re-renders from the cached _traffic list without a new
        // request.
        _txtFilter.TextChanged += (_, _) => RenderTraffic();
        // Grid selection drives both the detail pane and the highlighted radar target.
        _grid.SelectionChanged += (_, _) => {
            UpdateDetail();
            _radar.SetSelected(SelectedCallsign());
        };
        _radar.TargetClicked += SelectRadarTarget;
        // Activating a radar target selects it, addresses the message to it and moves the caret to
        // the message box ready for typing.
        _radar.TargetActivated += item => {
            SelectRadarTarget(item);
            _cboTo.Text = item.Callsign;
            _txtMessage.Focus();
        };
        // Row index -1 is the header row, so it is ignored. A double-click starts a message with
        // "CALLSIGN " and places the caret at the end.
        _grid.CellDoubleClick += (_, e) => {
            if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is TrafficItem item) {
                _txtMessage.Text = item.Callsign + " ";
                _txtMessage.Focus();
                _txtMessage.SelectionStart = _txtMessage.TextLength;
            }
        };
        _trafficTimer.Tick += async (_, _) => await RefreshTrafficAsync();
        _inboxTimer.Tick += async (_, _) => await RefreshInboxAsync();
        _pingTimer.Tick += async (_, _) => await RefreshPingAsync();
        _emergencyTimer.Tick += (_, _) => {
            _emergencyOn = !_emergencyOn;
            ApplyEmergencyPulse();
        };
        // Ctrl+Enter sends. SuppressKeyPress keeps the Enter key from inserting a newline into the
        // multiline box first.
        _txtMessage.KeyDown += async (_, e) => {
            if (e.KeyCode == System.Windows.Forms.Keys.Enter && e.Control) {
                e.SuppressKeyPress = true;
                await SendAsync();
            }
        };
        // F11 toggles full screen either way. Esc only leaves full screen and does nothing in
        // windowed mode.
        KeyDown += (_, e) => {
            if (e.KeyCode == System.Windows.Forms.Keys.F11) {
                e.SuppressKeyPress = true;
                ToggleFullScreen();
            } else if (e.KeyCode == System.Windows.Forms.Keys.Escape && _fullScreen) {
                e.SuppressKeyPress = true;
                ToggleFullScreen();
            } else if (e.KeyCode == System.Windows.Forms.Keys.F10 && !_f10Held && _voiceClient.Connected) {
                e.SuppressKeyPress = true;
                _f10Held = true;
                if (_voiceClient.MicOk) {
                    _voiceClient.SetTalking(true);
                    UpdateVoiceMicState(true);
                } else {
                    AppendLog("麦克风设备不可用，无法按住说话。");
                }
            }
        };
        // Releasing F10 always turns talking off, even if voice has since disconnected. The mic
        // state text is refreshed only while connected.
        KeyUp += (_, e) => {
            if (e.KeyCode == System.Windows.Forms.Keys.F10) {
                _f10Held = false;
                _voiceClient.SetTalking(false);
                if (_voiceClient.Connected) {
                    UpdateVoiceMicState(false);
                }
                e.SuppressKeyPress = true;
            }
        };
        // When the window loses focus, the F10 KeyUp may never reach this form. Turning talking
        // off here keeps the microphone from staying open.
        Deactivate += (_, _) => {
            _voiceClient.SetTalking(false);
            _f10Held = false;
            if (_voiceClient.Connected) UpdateVoiceMicState(false);
        };
        // Stops every timer and voice before deciding on logout, so no poll runs against a client
        // that is about to be disposed.
        FormClosing += (_, _) => {
            _trafficTimer.Stop();
            _inboxTimer.Stop();
            _pingTimer.Stop();
            _emergencyTimer.Stop();
            _voiceClient.Disconnect();
            var logout = Task.CompletedTask;
            // Logout is skipped after a lost session, since the token was already cleared and
            // rejected. It is also skipped when no token exists. A synchronous throw from starting
            // the call is swallowed so closing always continues.
            if (!_sessionLost && !string.IsNullOrEmpty(_token)) {
                try {
                    logout = _api.LogoutAsync();
                } catch {
                    // 注销失败不影响关闭
                }
            }
            // Disposing the client cancels its pending requests, so it waits for the logout.
            logout.ContinueWith(_ => _api.Dispose());
        };
        // The clock timer is local to this method and exists only to tick the UTC label. It is
        // disposed on FormClosed.
        var clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        clockTimer.Tick += (_, _) => {
            _lblClock.Text = "UTC " + DateTime.UtcNow.ToString("HH:mm:ss");
        };
        clockTimer.Start();
        FormClosed += (_, _) => clockTimer.Dispose();
    }

    /// <summary>
    /// Timers are started before anything is awaited. The immediate ping, traffic and inbox calls
    /// that follow then fill the view without waiting for the first tick. If a tick fires during
    /// the voice connect, the busy flags make the later immediate call or the tick skip instead of
    /// running twice.
    /// </summary>
    private async Task OnLoadAsync() {
        AppendLog("JalreLor 已启动，服务端 " + DefaultBaseUrl);
        AppendLog("账号与席位已就绪，开始刷新航班态势...");

        _trafficTimer.Start();
        _inboxTimer.Start();
        _pingTimer.Start();
        _emergencyTimer.Start();
        // Voice auto-connects only when the seat has a voice URL. The first refresh waits for this
        // attempt to finish or fail.
        if (_voice != null && !string.IsNullOrWhiteSpace(_voice.Url)) {
            await ConnectVoiceAsync();
        }

        await RefreshPingAsync();
        await RefreshTrafficAsync();
        await RefreshInboxAsync();
    }

    /// <summary>
    /// Measures API latency in milliseconds, colors the status-bar label by it, and counts failures
    /// toward the lost-session limit.
    /// </summary>
    private async Task RefreshPingAsync() {
        if (_pingBusy || string.IsNullOrEmpty(_token)) return;
        _pingBusy = true;
        try {
            var ms = await _api.PingAsync();
            _apiFailures = 0;
            _statusPing.Text = $"延时：{ms} ms";
            // Up to 150 ms is green, up to 400 ms is amber, and anything higher is red. For
            // example, 200 ms shows amber.
            _statusPing.ForeColor = ms <= 150 ? Theme.Green : ms <= 400 ? Theme.Amber : Theme.Red;
        } catch (Exception ex) {
            _apiFailures++;
            _statusPing.Text = "延时：不可达";
            _statusPing.ForeColor = Theme.Red;
            AppendLog("API 延时检测失败：" + ex.Message);
            // The third failure without an intervening success hands over to
            // HandleConnectionLostAsync. That method clears the token, so all later polls stop.
            if (_apiFailures >= 3) await HandleConnectionLostAsync("连续 3 次无法连接 ctrl.rentatra.example：" + ex.Message);
        } finally {
            _pingBusy = false;
        }
    }

    /// <summary>
    /// Fetches the "near" traffic set, stores the list along with the airport and scope for the
    /// radar, and re-renders. Any failure is reported in the status bar.
    /// </summary>
    private async Task RefreshTrafficAsync() {
        if (_trafficBusy || string.IsNullOrEmpty(_token)) return;
        _trafficBusy = true;
        try {
            var traffic = await _api.GetTrafficAsync("near");
            _apiFailures = 0;
            _traffic = traffic.Items;
            _radarAirport = traffic.Airport;
            _radarScope = traffic.Scope;
            RenderTraffic();
            _statusTraffic.Text = $"航班：{traffic.Count} · 范围内 {traffic.InScope} · 紧急 {traffic.Emergency}";
            _statusApi.Text = "API 正常 · " + DateTime.UtcNow.ToString("HH:mm'Z'");
            _statusApi.ForeColor = Theme.Muted;
            _lblStatus.Text = $"在线 · {_seats.Count} 席位 · {traffic.Count} 架";
            _lblStatus.ForeColor = Theme.Green;
        } catch (Exception ex) {
            var now = DateTime.UtcNow;
            // The log gets at most one traffic error every 10 seconds, while the status bar shows
            // every error. With a 3 s poll, that is roughly every fourth failure in a long outage.
            if ((now - _lastTrafficError).TotalSeconds > 10) {
                _lastTrafficError = now;
                AppendLog("态势刷新失败：" + ex.Message);
            }
            _statusApi.Text = "API 异常 · " + ex.Message;
            _statusApi.ForeColor = Theme.Red;
            // Only HTTP 401 or 403 from the API ends the session here. Other traffic errors just
            // wait for the next tick.
            if (ex is AtcApiException apiEx && (apiEx.StatusCode == 401 || apiEx.StatusCode == 403)) {
                await HandleConnectionLostAsync($"席位登录令牌已失效（HTTP {apiEx.StatusCode}）");
            }
        } finally {
            _trafficBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds the grid, the recipient list and the radar from _traffic. It tries to keep both the
    /// selected aircraft and the chosen recipient across the rebuild.
    /// </summary>
    private void RenderTraffic() {
        // Read before Rows.Clear, because clearing the rows drops the current row and the
        // selection would be lost.
        var selectedCallsign = SelectedCallsign();
        var filter = _txtFilter.Text.Trim().ToUpperInvariant();
        _grid.Rows.Clear();
        // The upper-cased filter is matched as a substring against callsign, flight number,
        // departure, destination and phase. A null field is treated as empty, and an empty filter
        // keeps everything.
        var items = _traffic
            .Where(i => filter.Length == 0
                || i.Callsign.ToUpperInvariant().Contains(filter)
                || (i.FlightNo ?? "").ToUpperInvariant().Contains(filter)
                || (i.Dep ?? "").ToUpperInvariant().Contains(filter)
                || (i.Dest ?? "").ToUpperInvariant().Contains(filter)
                || (i.Phase ?? "").ToUpperInvariant().Contains(filter))
            .OrderBy(i => i.Emg ? 0 : 1)
            .ThenBy(i => i.Dist ?? double.MaxValue)
            .ToList();

        foreach (var item in items) {
            var i = _grid.Rows.Add(
                item.Callsign,
                string.IsNullOrWhiteSpace(item.FlightNo) ? item.Callsign : item.FlightNo,
                item.Phase,
                item.Dist.HasValue ? Math.Round(item.Dist.Value / 1000).ToString("0") : "",
                item.Alt.HasValue ? Math.Round(item.Alt.Value).ToString("0") : "",
                item.Gs.HasValue ? Math.Round(item.Gs.Value).ToString("0") : "",
                PlanText(item),
                item.TypeCode ?? item.Type ?? "",
                item.Route ?? "",
                item.InScope ? "本区" : "外区");
            var gridRow = _grid.Rows[i];
            // The row's Tag holds the TrafficItem. Selection, details, quick commands and the
            // blink timer all read the item from there.
            gridRow.Tag = item;
            if (item.Emg) {
                ApplyEmergencyStyle(gridRow);
            } else if (!item.InScope) {
                gridRow.DefaultCellStyle.ForeColor = Theme.Muted;
            }
        }

        // Re-selects the previously selected callsign if it is still in the filtered rows. If it
        // is gone, the grid is left with whatever current row it has after the rebuild.
        if (!string.IsNullOrWhiteSpace(selectedCallsign)) {
            foreach (System.Windows.Forms.DataGridViewRow row in _grid.Rows) {
                if (row.Tag is TrafficItem item && item.Callsign == selectedCallsign) {
                    _grid.CurrentCell = row.Cells[0];
                    break;
                }
            }
        }

        // The recipient list is rebuilt from all traffic (ignoring the filter), sorted by
        // callsign, with "*" first. The prior recipient is kept if it is still listed; a blank box
        // becomes "*".
        var selected = _cboTo.Text;
        var recipients = _traffic
            .Select(i => i.Callsign)
            .OrderBy(x => x)
            .ToList();
        _cboTo.BeginUpdate();
        _cboTo.Items.Clear();
        _cboTo.Items.Add("*");
        foreach (var callsign in recipients) {
            _cboTo.Items.Add(callsign);
        }
        if (!string.IsNullOrWhiteSpace(selected) && _cboTo.Items.Contains(selected)) {
            _cboTo.Text = selected;
        } else if (string.IsNullOrWhiteSpace(_cboTo.Text)) {
            _cboTo.Text = "*";
        }
        _cboTo.EndUpdate();
        // The radar gets the full unfiltered list and the callsign that was selected before the
        // rebuild.
        _radar.SetData(_traffic, _radarAirport, _radarScope, selectedCallsign);

        // An empty filtered list replaces the detail text with a hint. Otherwise the detail text
        // is left as it was.
        if (items.Count == 0) {
            _txtDetail.Text = "当前没有航空器。\r\n\r\n如果机组已上线但仍为空，检查 FSD 位置报文和 /api/fsd。";
        }
    }

    /// <summary>
    /// The selection colors are set to the same values as the normal colors, so a selected
    /// emergency row keeps blinking instead of showing the standard selection color.
    /// </summary>
    private void ApplyEmergencyStyle(System.Windows.Forms.DataGridViewRow row) {
        var back = _emergencyOn ? System.Drawing.Color.FromArgb(138, 24, 30) : System.Drawing.Color.FromArgb(48, 25, 28);
        var fore = _emergencyOn ? System.Drawing.Color.White : Theme.Red;
        row.DefaultCellStyle.BackColor = back;
        row.DefaultCellStyle.ForeColor = fore;
        row.DefaultCellStyle.SelectionBackColor = back;
        row.DefaultCellStyle.SelectionForeColor = fore;
    }

    /// <summary>
    /// Restyles only rows whose tagged item is an emergency. Invalidate forces the repaint so the
    /// new colors show on this tick.
    /// </summary>
    private void ApplyEmergencyPulse() {
        foreach (System.Windows.Forms.DataGridViewRow row in _grid.Rows) {
            if (row.Tag is TrafficItem item && item.Emg) ApplyEmergencyStyle(row);
        }
        _grid.Invalidate();
    }

    /// <summary>
    /// Fetches the whole inbox and logs only messages not seen before. Errors are swallowed so the
    /// traffic and ping polls are unaffected.
    /// </summary>
    private async Task RefreshInboxAsync() {
        if (_inboxBusy || string.IsNullOrEmpty(_token)) return;
        _inboxBusy = true;
        try {
            var inbox = await _api.GetInboxAsync();
            foreach (var item in inbox.Items) {
                // The key joins timestamp, sender, recipient, text and direction. Two messages
                // that match on all five fields are treated as the same message and logged once.
                var key = $"{item.Ts}|{item.From}|{item.To}|{item.Text}|{(item.Out ? 1 : 0)}";
                if (_inboxKeys.Add(key)) {
                    var dir = item.Out ? "→" : "←";
                    AppendLog($"[消息] {item.From} {dir} {item.To}: {item.Text}");
                }
            }
            // The count is the size of the latest server response, not the number of newly logged
            // messages.
            _lblInbox.Text = $"收件箱 {inbox.Items.Count} 条 · * 为广播";
        } catch {
            // Inbox polling should not interrupt the radar loop.
        } finally {
            _inboxBusy = false;
        }
    }

    /// <summary>
    /// Builds a standard phrase for the selected aircraft, asking for a value where the phrase
    /// needs one, and sends it through SendAsync.
    /// </summary>
    private async Task RunQuickCommandAsync(string kind) {
        if (string.IsNullOrEmpty(_token)) {
            AppendLog("请先登录席位再发送常用指令。");
            return;
        }

        var item = _grid.CurrentRow?.Tag as TrafficItem;
        var callsign = item?.Callsign ?? SelectedCallsign();
        if (string.IsNullOrWhiteSpace(callsign)) {
            AppendLog("常用指令：请先在左侧航班列表选择一架航空器。");
            return;
        }
        // Out-of-scope aircraft are refused using the server's reason, or a generic one if the
        // server gave none. In-scope aircraft proceed to phrase building.
        if (item != null && !item.InScope) {
            AppendLog($"常用指令：{callsign} 不在本席位管制范围（{item.OutReason ?? "范围外"}）。");
            return;
        }

        // A blank airport gives just the word for tower. Airport "ABCD" gives "ABCD" plus the word
        // for tower, and handoffs like "ABCD_GND", "ABCD_TWR" and "ABCD_CTR".
        var airport = _currentSeat?.Airport?.Trim() ?? "";
        var tower = string.IsNullOrWhiteSpace(airport) ? "塔台" : airport + " 塔台";

        string message;
        switch (kind) {
            case "pushback":
                message = callsign + "，" + tower + "，推出许可，报告准备好滑行";
                break;
            case "taxi":
                message = callsign + "，" + tower + "，沿滑行道滑至跑道等待点，报告";
                break;
            case "lineup":
                message = callsign + "，" + tower + "，进跑道等待，注意五边";
                break;
            case "takeoff":
                message = callsign + "，" + tower + "，可以起飞，离地报";
                break;
            case "climb":
                message = callsign + "，上升高度，按计划巡航高度";
                break;
            case "descend":
                message = callsign + "，下降高度，进近程序待命";
                break;
            case "hold":
                message = callsign + "，保持当前高度和航向，等待进一步指令";
                break;
            // The heading must parse as 0–359 and is padded to three digits, so input "90" is sent
            // as "090". Cancel or blank input aborts silently.
            case "heading": {
                var input = PromptValue("指定航向", "目标航向（0-359）", "090");
                if (input == null) return;
                if (!int.TryParse(input, out var heading) || heading < 0 || heading > 359) {
                    AppendLog("常用指令：航向需为 0-359。");
                    return;
                }
                message = $"{callsign}，航向 {heading:000}，报告建立";
                break;
            }
            case "speed": {
                // The speed must be a positive integer in knots. Zero, negative or non-numeric
                // input is logged and nothing is sent.
                var input = PromptValue("指定速度", "目标速度（kt）", "250");
                if (input == null) return;
                if (!int.TryParse(input, out var speed) || speed <= 0) {
                    AppendLog("常用指令：速度需为正整数。");
                    return;
                }
                message = $"{callsign}，调速 {speed} 节，报告";
                break;
            }
            // The waypoint is upper-cased but not otherwise checked. Any non-blank text is
            // accepted.
            case "direct": {
                var fix = PromptValue("直飞航路点", "航路点", "");
                if (fix == null) return;
                message = callsign + "，直飞 " + fix.ToUpperInvariant() + "，报告";
                break;
            }
            // The code must be exactly four characters, all digits. "123" or "12A4" is logged and
            // nothing is sent.
            case "squawk": {
                var code = PromptValue("应答机识别", "应答机代码（4 位）", "");
                if (code == null) return;
                if (code.Length != 4 || !code.All(char.IsDigit)) {
                    AppendLog("常用指令：应答机需为 4 位数字。");
                    return;
                }
                message = callsign + "，应答机 " + code + "，报告识别";
                break;
            }
            case "approach": {
                var approach = PromptValue("进近许可", "进近方式/跑道，如 ILS 05", "ILS 05");
                if (approach == null) return;
                message = callsign + "，按 " + approach + " 进近，报告建立";
                break;
            }
            case "landing":
                message = callsign + "，可以落地，脱离跑道报";
                break;
            case "goaround":
                message = callsign + "，复飞，按复飞程序，报告";
                break;
            case "report":
                message = callsign + "，报告当前高度、航向和速度";
                break;
            case "contactGnd":
                message = string.IsNullOrWhiteSpace(airport) ? callsign + "，联系地面，再见" : callsign + "，联系 " + airport + "_GND，再见";
                break;
            case "contactTwr":
                message = string.IsNullOrWhiteSpace(airport) ? callsign + "，联系塔台，再见" : callsign + "，联系 " + airport + "_TWR，再见";
                break;
            case "contact":
                message = string.IsNullOrWhiteSpace(airport) ? callsign + "，联系区调，再见" : callsign + "，联系 " + airport + "_CTR，再见";
                break;
            case "readback":
                message = callsign + "，复诵正确，按指令执行";
                break;
            case "cancel":
                message = callsign + "，取消上述指令，保持当前状态，等待进一步指令";
                break;
            case "standby":
                message = callsign + "，稍等";
                break;
            default:
                return;
        }

        // The phrase is written into the recipient and message boxes and sent by the same path as
        // a typed message. On success the box is cleared; on failure the text stays there for a
        // retry.
        _cboTo.Text = callsign;
        _txtMessage.Text = message;
        await SendAsync();
    }

    /// <summary>
    /// Shows a modal VB input box. A cancel returns an empty string, and that case and blank input
    /// both become null, which callers treat as abort. Other input is returned trimmed.
    /// </summary>
    private static string PromptValue(string title, string label, string defaultValue) {
        var value = Microsoft.VisualBasic.Interaction.InputBox(label, "常用指令 · " + title, defaultValue, -1, -1);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Sends the trimmed message to the upper-cased recipient. An empty message does nothing, and
    /// an empty recipient becomes "*".
    /// </summary>
    private async Task SendAsync() {
        if (string.IsNullOrEmpty(_token)) {
            AppendLog("请先登录席位再发送指令。");
            return;
        }
        var text = _txtMessage.Text.Trim();
        if (text.Length == 0) return;
        var to = _cboTo.Text.Trim().ToUpperInvariant();
        if (to.Length == 0) to = "*";
        try {
            // The log line and the clearing of the box happen only after the API accepts the
            // message. On failure the text stays in the box.
            await _api.SayAsync(to, text);
            AppendLog($"[发送] {_currentSeat?.Callsign ?? "席位"} → {to}: {text}");
            _txtMessage.Clear();
            _txtMessage.Focus();
        } catch (Exception ex) {
            AppendLog("发送失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Acts as a connect/disconnect toggle. It disconnects when connected or while the client
    /// status still reports a connect in progress, and otherwise starts a connection.
    /// </summary>
    private async Task ToggleVoiceAsync() {
        if (_voiceBusy) return;
        if (_voiceClient.Connected || _voiceClient.Status.Contains("连接中")) {
            _voiceClient.Disconnect();
            _voiceClient.SetTalking(false);
            _btnVoice.Text = "连接语音";
            _lblVoice.Text = "语音：未连接";
            _lblVoice.ForeColor = Theme.Muted;
            _statusVoice.Text = "语音：未连接";
            _statusVoice.ForeColor = Theme.Muted;
            AppendLog("语音已断开。");
            return;
        }
        await ConnectVoiceAsync();
    }

    /// <summary>
    /// Gets a voice token for the seat callsign and password, then connects the voice client. Each
    /// of the three outcomes (token refused, connect failed, exception) updates the button, both
    /// voice labels and the log.
    /// </summary>
    private async Task ConnectVoiceAsync() {
        if (_voiceBusy) return;
        if (_voice == null || string.IsNullOrWhiteSpace(_voice.Url)) {
            AppendLog("当前席位没有配置语音频道。");
            return;
        }
        _voiceBusy = true;
        _btnVoice.Enabled = false;
        _btnVoice.Text = "连接中…";
        _lblVoice.Text = "语音：连接中…";

        try {
            var callsign = _currentSeat?.Callsign ?? "";
            var tokenResp = await _api.VoiceTokenAsync(callsign, _voicePassword);
            // An empty token means authentication failed. The server's error text is logged if
            // present, otherwise a generic message.
            if (string.IsNullOrWhiteSpace(tokenResp.Token)) {
                var err = string.IsNullOrWhiteSpace(tokenResp.Error) ? "服务端未返回语音 token" : tokenResp.Error;
                _lblVoice.Text = "语音：认证失败";
                _lblVoice.ForeColor = Theme.Red;
                _statusVoice.Text = "语音：认证失败";
                _statusVoice.ForeColor = Theme.Red;
                AppendLog("语音认证失败：" + err);
                return;
            }
            AppendLog($"语音 token 已签发（{tokenResp.ExpiresIn} 秒有效）");
            // On success the button becomes "disconnect" and the labels show channel, mic and
            // speaker state. On failure the label reads "connection failed" only if the client
            // recorded an error, and "not connected" otherwise.
            if (await _voiceClient.ConnectAsync(_voice, callsign, tokenResp.Token)) {
                _btnVoice.Text = "断开语音";
                ApplyVoiceState();
                _lblVoice.ForeColor = Theme.Green;
                _statusVoice.ForeColor = Theme.Green;
                AppendLog("语音已连接：" + _voiceClient.Status);
            } else {
                _btnVoice.Text = "连接语音";
                _lblVoice.Text = "语音：" + (_voiceClient.LastError.Length > 0 ? "连接失败" : "未连接");
                _lblVoice.ForeColor = _voiceClient.LastError.Length > 0 ? Theme.Red : Theme.Muted;
                _statusVoice.Text = "语音：连接失败";
                _statusVoice.ForeColor = Theme.Red;
                AppendLog("语音连接失败：" + _voiceClient.LastError);
            }
        } catch (Exception ex) {
            _btnVoice.Text = "连接语音";
            _lblVoice.Text = "语音：连接失败";
            _lblVoice.ForeColor = Theme.Red;
            _statusVoice.Text = "语音：连接失败";
            _statusVoice.ForeColor = Theme.Red;
            AppendLog("语音连接失败：" + ex.Message);
        } finally {
            _voiceBusy = false;
            // The button is re-enabled only if the session still has a token and the seat has a
            // voice URL. After a lost session it stays disabled.
            _btnVoice.Enabled = !string.IsNullOrEmpty(_token) && _voice != null && !string.IsNullOrWhiteSpace(_voice.Url);
        }
    }

    /// <summary>
    /// Builds the voice label from the client's channel (or a generic "connected" when blank), mic
    /// state and speaker state. The status bar gets the shorter channel and mic part.
    /// </summary>
    private void ApplyVoiceState() {
        var ch = _voiceClient.Channel.Length > 0 ? _voiceClient.Channel : "已连接";
        var mic = !_voiceClient.MicOk ? "麦克风不可用" : (_voiceClient.MicOn ? "麦克风开" : "麦克风关");
        var spk = _voiceClient.SpeakerOk ? "扬声器开" : "扬声器不可用";
        _lblVoice.Text = $"语音：{ch} · {mic} / {spk}";
        _statusVoice.Text = "语音：" + ch + " · " + mic;
    }

    /// <summary>
    /// Does nothing when voice is disconnected. Otherwise it refreshes the labels from the client's
    /// actual mic state and logs the press or release.
    /// </summary>
    private void UpdateVoiceMicState(bool on) {
        if (!_voiceClient.Connected) return;
        ApplyVoiceState();
        AppendLog($"麦克风已{(on ? "开启（F10 按住）" : "关闭（F10 松开）")}");
    }

    /// <summary>
    /// Ends the session once. It stops polling, drops voice and the token, marks the labels
    /// offline, warns the user and closes the form with NeedsRelogin set.
    /// </summary>
    private async Task HandleConnectionLostAsync(string reason) {
        // Ping and traffic failures can both arrive here; the flag lets only the first one run.
        if (_sessionLost) return;
        _sessionLost = true;
        NeedsRelogin = true;
        _trafficTimer.Stop();
        _inboxTimer.Stop();
        _pingTimer.Stop();
        _voiceClient.Disconnect();
        // Clearing the token on the client and here makes every poll and send method return early
        // from now on.
        _api.ClearToken();
        _token = "";
        _lblStatus.Text = "已掉线";
        _lblStatus.ForeColor = Theme.Red;
        _statusApi.Text = "API 已断开";
        _statusApi.ForeColor = Theme.Red;
        AppendLog("会话中断：" + reason + "；将返回登录页重新验证。");
        try {
            System.Windows.Forms.MessageBox.Show(
                "与管制服务端的连接已中断：\n" + reason + "\n\n点击确定后返回登录页，可使用本机保存的管制 ID 重新登录。",
                Text,
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        } catch {
            // UI 可能已关闭时忽略
        }
        // Close runs FormClosing, which stops the emergency timer and skips logout because
        // _sessionLost is already set.
        Close();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Matches by callsign against the grid rows. If the aircraft is filtered out of the grid, the
    /// selection stays unchanged but the recipient is still set to it.
    /// </summary>
    private void SelectRadarTarget(TrafficItem item) {
        foreach (System.Windows.Forms.DataGridViewRow row in _grid.Rows) {
            if (row.Tag is TrafficItem gridItem && gridItem.Callsign == item.Callsign) {
                _grid.CurrentCell = row.Cells[0];
                break;
            }
        }
        _cboTo.Text = item.Callsign;
        UpdateDetail();
    }

    /// <summary>
    /// Fills the detail pane from the current row's item. It does nothing when there is no row or
    /// the row has no item.
    /// </summary>
    private void UpdateDetail() {
        if (_grid.CurrentRow?.Tag is not TrafficItem item) return;
        var plan = PlanText(item);
        // Latitude and longitude are shown with five decimals, or a "no live position" note when
        // either value is missing.
        var pos = item.Lat.HasValue && item.Lon.HasValue ? $"{item.Lat:0.00000}, {item.Lon:0.00000}" : "无实时位置";
        // Age is in milliseconds and shown in seconds. For example, 2500 reads "2.5s".
        var age = item.Age.HasValue ? $" · 数据 {item.Age.Value / 1000.0:0.0}s 前" : "";
        // The out-of-scope text prefers the server's reason, then the scope seat, then an empty
        // string.
        var scope = item.InScope ? "本席位范围内" : "范围外：" + (item.OutReason ?? item.ScopeSeat ?? "");
        var emg = item.Emg ? "\r\n⚠ 紧急状态：应答机 " + item.Transponder : "";
        _txtDetail.Text =
            $"呼号      {item.Callsign}{emg}\r\n" +
            $"航班号    {item.FlightNo ?? "—"}\r\n" +
            $"计划      {plan}\r\n" +
            $"机型      {item.TypeCode ?? item.Type ?? "—"}{(string.IsNullOrWhiteSpace(item.Model) ? "" : " · " + item.Model)}\r\n" +
            $"注册号    {item.Reg ?? "—"}\r\n" +
            $"飞行规则  {item.FlightType ?? "—"}\r\n" +
            $"航路      {item.Route ?? "—"}\r\n" +
            $"位置      {pos}\r\n" +
            $"高度/速度 {Fmt(item.Alt, "ft")} / {Fmt(item.Gs, "kt")} · 航向 {Fmt(item.Hdg, "°")}\r\n" +
            $"距席位    {FmtKm(item.Dist)}\r\n" +
            $"阶段      {item.Phase}{age}\r\n" +
            $"范围      {scope}\r\n" +
            $"应答机    {item.Transponder ?? item.Squawk ?? "—"}\r\n" +
            $"计划时间  {FormatTs(item.PlanAt)}";
    }

    /// <summary>
    /// Returns "" rather than null when there is no row, so callers can use IsNullOrWhiteSpace
    /// checks.
    /// </summary>
    private string SelectedCallsign() {
        if (_grid.CurrentRow?.Tag is not TrafficItem item) return "";
        return item.Callsign;
    }

    /// <summary>
    /// Returns "" when both ends are blank. Otherwise a null end becomes "?", so Dep "ABCD" with no
    /// Dest gives "ABCD → ?". An empty-string end stays empty, giving " → EFGH".
    /// </summary>
    private static string PlanText(TrafficItem item) {
        if (string.IsNullOrWhiteSpace(item.Dep) && string.IsNullOrWhiteSpace(item.Dest)) return "";
        return (item.Dep ?? "?") + " → " + (item.Dest ?? "?");
    }

    /// <summary>
    /// Rounds half-to-even and appends the unit, so 249.5 gives "250 kt" and 248.5 gives "248 kt".
    /// A missing value shows "—".
    /// </summary>
    private static string Fmt(double? value, string unit) => value.HasValue ? Math.Round(value.Value).ToString("0") + " " + unit : "—";
    /// <summary>
    /// Converts meters to km with one decimal, so 12345 gives "12.3 km".
    /// </summary>
    private static string FmtKm(double? meters) => meters.HasValue ? (meters.Value / 1000).ToString("0.0") + " km" : "—";

    /// <summary>
    /// Treats the value as Unix milliseconds and shows UTC hours and minutes with a Z. A value
    /// outside the range DateTimeOffset accepts throws, and the catch turns that into "—".
    /// </summary>
    private static string FormatTs(long? ts) {
        if (!ts.HasValue) return "—";
        try {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(ts.Value).UtcDateTime;
            return dt.ToString("HH:mm'Z'");
        } catch {
            return "—";
        }
    }

    private void SetBusy(bool busy) {
        _btnVoice.Enabled = !busy && !_voiceBusy && _voice != null && !string.IsNullOrWhiteSpace(_voice.Url);
        _btnSend.Enabled = !busy && !string.IsNullOrEmpty(_token);
    }

    /// <summary>
    /// Every line gets a UTC timestamp. The voice client writes its messages through this method
    /// too.
    /// </summary>
    private void AppendLog(string text) {
        _txtLog.AppendText($"[{DateTime.UtcNow:HH:mm:ss}Z] {text}\r\n");
    }

    /// <summary>
    /// Gives a button a flat, borderless look with the given colors, a hand cursor and the small UI
    /// font.
    /// </summary>
    private static void StyleButton(System.Windows.Forms.Button button, System.Drawing.Color back, System.Drawing.Color fore) {
        button.BackColor = back;
        button.ForeColor = fore;
        button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.Cursor = System.Windows.Forms.Cursors.Hand;
        button.Font = Theme.UiFontSmall;
    }
}
