/*
 * Runs a two-step sign-in dialog. First, the controller ID and password are checked against the
 * server, which returns the seats bound to that account. The form then swaps the account panel for
 * a seat panel, where one or more seats are checked. Entering re-fetches seat state, refuses any
 * checked seat that is reported online, and asks the server for a token covering all checked
 * callsigns. On success it fills Session and closes with DialogResult.OK. The verified password is
 * kept in a field because the password box is cleared after verification.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalreLor;

public sealed class LoginForm : Form
{
    /// <summary>
    /// Last successful seat response. It is null until verification succeeds, and the refresh done
    /// on entry replaces it.
    /// </summary>
    private AccountSeatsResponse? _accountSeats;
    /// <summary>
    /// Set while the seat password box is filled by code. This stops the TextChanged handler from
    /// writing the value back and makes OnSeatSelectionChanged return at once if it is re-entered.
    /// </summary>
    private bool _syncingPassword;
    /// <summary>
    /// The pick whose password the seat password box currently shows. User edits in the box are
    /// written to it.
    /// </summary>
    private SeatPick? _lastPick;
    /// <summary>
    /// Disposed in OnFormClosed.
    /// </summary>
    private readonly AtcApi _api = new(AtcForm.DefaultBaseUrl, AtcApi.OriginIp);
    private readonly TextBox _txtControllerId = new();
    private readonly TextBox _txtPassword = new();
    private readonly CheckBox _chkRemember = new();
    private readonly Button _btnAccount = new();
    private readonly Button _btnDirect = new();
    private readonly Label _lblStatus = new();
    private readonly Panel _accountPanel = new();
    private readonly Panel _seatPanel = new();
    private readonly CheckedListBox _lstSeats = new();
    private readonly TextBox _txtSeatPassword = new();
    private readonly Button _btnEnter = new();
    private readonly Label _lblAccount = new();
    private readonly Label _lblSeatHint = new();
    private readonly List<SeatPick> _picks = [];
    /// <summary>
    /// Seat passwords keyed by callsign, compared ignoring case. They survive moving the selection
    /// between list items until the next verification clears them.
    /// </summary>
    private readonly Dictionary<string, string> _passwords = new(StringComparer.OrdinalIgnoreCase);
    private string _account = "";
    /// <summary>
    /// The verified account password. It is kept after the input box is cleared so EnterSeatAsync
    /// can refresh seats and log in, and it is also copied into the session.
    /// </summary>
    private string _controllerPassword = "";
    /// <summary>
    /// Null unless seat entry succeeded. Program reads it after ShowDialog returns OK.
    /// </summary>
    public LoginSession? Session { get; private set; }

    public LoginForm()
    {
        Text = "JALRELOR · 管制 ID 登录";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(760, 420);
        BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.UiFont;
        // Both panels sit at the same position and only one is visible at a time. The seat panel
        // starts hidden.
        BuildHeader();
        BuildAccountPanel();
        BuildSeatPanel();
        _lblStatus.SetBounds(36, 368, 688, 28); _lblStatus.ForeColor = Theme.Muted;
        _lblStatus.Text = "用管制 ID + 管制口令登录后，从本账号可值守的席位中选择一个或多个进入。";
        Controls.Add(_lblStatus);
        // Loaded after the panels are built so the saved values land in existing boxes. Checked is
        // already true by default, so no CheckedChanged fires here and the store is not cleared.
        var saved = AtcCredentialStore.Load();
        if (saved is not null)
        {
            _txtControllerId.Text = saved.Value.ControllerId;
            _txtPassword.Text = saved.Value.Password;
            _chkRemember.Checked = true;
            _lblStatus.Text = "已载入本机保存的管制 ID 和口令；可直接验证，也可修改后重新保存。";
        }
    }
    private void BuildHeader()
    {
        Controls.Add(new Label { Text = "JALRELOR", Font = new Font("Microsoft YaHei UI", 22, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Location = new Point(36, 28) });
        Controls.Add(new Label { Text = "管制工作台 · 管制 ID 登录 · 可同时值守多个席位", Font = Theme.UiFontSmall, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(38, 72) });
        Controls.Add(new Panel { BackColor = Theme.Border, Location = new Point(36, 102), Size = new Size(688, 1) });
    }
    private void BuildAccountPanel()
    {
        _accountPanel.SetBounds(36, 122, 688, 220); _accountPanel.BackColor = Theme.Panel; _accountPanel.BorderStyle = BorderStyle.FixedSingle;
        _accountPanel.Controls.Add(new Label { Text = "1 · 管制 ID 登录", Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Location = new Point(22, 16) });
        _accountPanel.Controls.Add(new Label { Text = "使用 ctrl.rentatra.example 管制员中心分配的管制 ID + 管制口令；不是 hub 邮箱。", Font = Theme.UiFontSmall, ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 46) });
        _accountPanel.Controls.Add(new Label { Text = "管制 ID", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 78) });
        _txtControllerId.SetBounds(110, 74, 300, 28); _txtControllerId.BackColor = Theme.Panel2; _txtControllerId.ForeColor = Theme.Text; _txtControllerId.BorderStyle = BorderStyle.FixedSingle; _txtControllerId.PlaceholderText = "XWY_CTL123456";
        _accountPanel.Controls.Add(_txtControllerId);
        _accountPanel.Controls.Add(new Label { Text = "管制口令", ForeColor = Theme.Muted, AutoSize = true, Location = new Point(24, 116) });
        _txtPassword.SetBounds(110, 112, 300, 28); _txtPassword.BackColor = Theme.Panel2; _txtPassword.ForeColor = Theme.Text; _txtPassword.BorderStyle = BorderStyle.FixedSingle; _txtPassword.UseSystemPasswordChar = true; _txtPassword.PlaceholderText = "管制口令";
        _accountPanel.Controls.Add(_txtPassword);
        _chkRemember.Text = "记住管制 ID 和口令（本机加密）"; _chkRemember.SetBounds(110, 146, 300, 24); _chkRemember.ForeColor = Theme.Muted; _chkRemember.BackColor = Theme.Panel; _chkRemember.Checked = true;
        // Unchecking wipes the stored credentials at once, before any new verification. A later
        // successful verification saves them again only if the box is checked.
        _chkRemember.CheckedChanged += (_, _) => { if (!_chkRemember.Checked) AtcCredentialStore.Clear(); };
        _btnAccount.Text = "验证管制 ID"; _btnAccount.SetBounds(436, 74, 220, 66); _btnAccount.FlatStyle = FlatStyle.Flat; _btnAccount.FlatAppearance.BorderSize = 0; _btnAccount.BackColor = Theme.Accent; _btnAccount.ForeColor = Color.FromArgb(7, 20, 26); _btnAccount.Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold);
        _btnAccount.Click += async (_, _) => await LoginAccountAsync();
        _accountPanel.Controls.Add(_chkRemember);
        _accountPanel.Controls.Add(_btnAccount);
        _btnDirect.Text = "跳过账号，直接用席位口令登录"; _btnDirect.SetBounds(24, 172, 260, 28); _btnDirect.FlatStyle = FlatStyle.Flat; _btnDirect.FlatAppearance.BorderSize = 0; _btnDirect.BackColor = Theme.Panel; _btnDirect.ForeColor = Theme.Muted; _btnDirect.TextAlign = ContentAlignment.MiddleLeft; _btnDirect.Visible = false;
        _btnDirect.Click += (_, _) => ShowStatus("请使用管制 ID + 管制口令登录。", true);
        _accountPanel.Controls.AddRange([_btnDirect]);
        Controls.Add(_accountPanel);
        // Enter in the password box acts as a click on the verify button. SuppressKeyPress stops
        // the key from reaching the text box.
        _txtPassword.KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter) { e.SuppressKeyPress = true; _btnAccount.PerformClick(); } };
    }
    private void BuildSeatPanel()
    {
        // Taller than the initial client area. ShowSeatPanelAsync enlarges the form to fit before
        // making the panel visible.
        _seatPanel.SetBounds(36, 122, 688, 500); _seatPanel.BackColor = Theme.Panel; _seatPanel.BorderStyle = BorderStyle.FixedSingle; _seatPanel.Visible = false;
        _seatPanel.Controls.Add(new Label { Text = "2 · 选择席位", Font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Location = new Point(22, 16) });
        _lblAccount.SetBounds(24, 48, 640, 22); _lblAccount.ForeColor = Theme.Green; _lblAccount.Text = "账号已验证";
        _lblSeatHint.SetBounds(24, 72, 640, 22); _lblSeatHint.ForeColor = Theme.Muted; _lblSeatHint.Text = "勾选一个或多个席位；第一位为进入后的主席位，其余会自动附加。在线席位默认不勾选。";
        _lstSeats.SetBounds(24, 98, 640, 230); _lstSeats.CheckOnClick = true; _lstSeats.SelectionMode = SelectionMode.One;
        _lstSeats.BorderStyle = BorderStyle.FixedSingle; _lstSeats.BackColor = Theme.Panel2; _lstSeats.ForeColor = Theme.Text; _lstSeats.Font = Theme.UiFontSmall; _lstSeats.IntegralHeight = false;
        _txtSeatPassword.SetBounds(24, 364, 420, 28); _txtSeatPassword.BackColor = Theme.Panel2; _txtSeatPassword.ForeColor = Theme.Text; _txtSeatPassword.BorderStyle = BorderStyle.FixedSingle; _txtSeatPassword.UseSystemPasswordChar = true;
        _txtSeatPassword.Visible = false; _txtSeatPassword.Enabled = false;
        _btnEnter.Text = "进入席位"; _btnEnter.SetBounds(460, 456, 204, 34); _btnEnter.FlatStyle = FlatStyle.Flat; _btnEnter.FlatAppearance.BorderSize = 0; _btnEnter.BackColor = Theme.Accent; _btnEnter.ForeColor = Color.FromArgb(7, 20, 26); _btnEnter.Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold);
        _btnEnter.Click += async (_, _) => await EnterSeatAsync();
        var btnBack = new Button { Text = "返回账号登录", Location = new Point(24, 456), Size = new Size(140, 34), FlatStyle = FlatStyle.Flat, BackColor = Theme.Panel, ForeColor = Theme.Muted };
        btnBack.FlatAppearance.BorderColor = Theme.Border;
        // Restores the account-step size and layout. The seat list and stored passwords stay as
        // they are until the next verification rebuilds them.
        btnBack.Click += (_, _) => { ClientSize = new Size(760, 420); _lblStatus.SetBounds(36, 368, 688, 28); _seatPanel.Visible = false; _accountPanel.Visible = true; _btnDirect.Visible = false; _lblStatus.Text = "用管制 ID + 管制口令登录后，从本账号可值守的席位中选择一个或多个进入。"; };
        _seatPanel.Controls.AddRange([_lblAccount, _lblSeatHint, _lstSeats, _txtSeatPassword, _btnEnter, btnBack]);
        Controls.Add(_seatPanel);
        _lstSeats.SelectedIndexChanged += (_, _) => OnSeatSelectionChanged();
        // ItemCheck is raised before the item's checked state changes, so the handler is queued
        // with BeginInvoke to run after the change is applied.
        _lstSeats.ItemCheck += (_, _) => BeginInvoke(new Action(OnSeatSelectionChanged));
        _txtSeatPassword.TextChanged += (_, _) =>
        {
            // Only user edits are stored. Fills done by code set _syncingPassword, and with no
            // selected pick there is nowhere to store the text.
            if (_syncingPassword || _lastPick is null) return;
            _passwords[_lastPick.Seat.Callsign] = _txtSeatPassword.Text;
            _lastPick.Password = _txtSeatPassword.Text;
        };
        _txtSeatPassword.KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter) { e.SuppressKeyPress = true; _btnEnter.PerformClick(); } };
    }
    /// <summary>
    /// Validates the inputs, asks the server for the account's seats and, on success, remembers or
    /// forgets the credentials according to the checkbox before switching to the seat step. The
    /// finally block re-enables the button on every exit, including early returns and exceptions.
    /// </summary>
    private async Task LoginAccountAsync()
    {
        // The ID is trimmed and upper-cased, so " abc1 " is sent as "ABC1". The password is sent
        // untouched.
        var controllerId = _txtControllerId.Text.Trim().ToUpperInvariant();
        var password = _txtPassword.Text;
        if (string.IsNullOrWhiteSpace(controllerId) || string.IsNullOrWhiteSpace(password)) { ShowStatus("请填写管制 ID 和管制口令。", true); return; }
        _btnAccount.Enabled = false; _btnAccount.Text = "验证中…"; ShowStatus("正在验证管制 ID…", false);
        try
        {
            var result = await _api.AccountSeatsAsync(controllerId, password);
            // Failure means Ok is false or any error text is present. The server's error text is
            // shown when there is one, otherwise a generic message.
            if (!result.Ok || !string.IsNullOrWhiteSpace(result.Error)) { ShowStatus(string.IsNullOrWhiteSpace(result.Error) ? "管制 ID 或口令不正确。" : result.Error, true); return; }
            _accountSeats = result;
            _controllerPassword = password;
            if (_chkRemember.Checked) AtcCredentialStore.Save(controllerId, password);
            else AtcCredentialStore.Clear();
            // Falls back to the bare ID when the response has no name. The seat panel header uses
            // this only if the response lacks an ID.
            _account = string.IsNullOrWhiteSpace(result.Name) ? result.ControllerId : $"{result.Name} · {result.ControllerId}";
            // ShowSeatPanelAsync overwrites this with its own status.
            _lblStatus.Text = $"管制 ID 已验证：{result.ControllerId}";
            _txtPassword.Clear();
            await ShowSeatPanelAsync();
        }
        catch (Exception ex) { ShowStatus($"管制 ID 登录失败：{ex.Message}", true); }
        finally { _btnAccount.Enabled = true; _btnAccount.Text = "验证管制 ID"; }
    }
    /// <summary>
    /// Resizes the form to the seat layout and rebuilds the list from the last response, clearing
    /// every earlier pick and stored password. Offline seats start checked and online ones
    /// unchecked: with seat A offline and B online, only A is checked and the status warns about
    /// online seats.
    /// </summary>
    private async Task ShowSeatPanelAsync()
    {
        ClientSize = new Size(760, 670);
        _lblStatus.SetBounds(36, 636, 688, 28);
        _accountPanel.Visible = false; _seatPanel.Visible = true;
        _lblAccount.Text = $"管制 ID 已验证：{_accountSeats?.ControllerId ?? _account}，请选择值守席位";
        _picks.Clear();
        _passwords.Clear();
        _lastPick = null;
        _lstSeats.Items.Clear();
        foreach (var seat in _accountSeats?.Seats ?? [])
        {
            var p = new SeatPick { Seat = seat, Assigned = true, Password = "" };
            _picks.Add(p); _lstSeats.Items.Add(p);
        }
        // With no seats, the panel stays shown with an empty list and an error. The account step
        // is reached again through the back button.
        if (_lstSeats.Items.Count == 0) { ShowStatus("这个管制 ID 还没有绑定席位；请先在 ctrl.rentatra.example 的管制员中心选择机场/席位。", true); return; }
        for (var i = 0; i < _lstSeats.Items.Count; i++)
            if (_lstSeats.Items[i] is SeatPick p) _lstSeats.SetItemChecked(i, !p.Seat.Online);
        // Selecting the first item raises SelectedIndexChanged. The call below also loads the
        // password box for that pick directly.
        _lstSeats.SelectedIndex = 0;
        OnSeatSelectionChanged();
        ShowStatus(_picks.Count(p => p.Seat.Online) > 0 ? "部分席位当前已在网页端或客户端在线，已默认不勾选；请先让在线端退出。" : "请勾选要值守的席位；可多选，第一个为主席位。", false);
    }
    /// <summary>
    /// Saves the box text for the previously shown pick, then loads the text for the newly selected
    /// one. It uses the password stored by callsign first, then the pick's own Password, and empty
    /// text when nothing is selected.
    /// </summary>
    private void OnSeatSelectionChanged()
    {
        if (_syncingPassword) return;
        SaveCurrentPassword();
        _lastPick = _lstSeats.SelectedItem as SeatPick;
        // Guards the assignment so the TextChanged handler does not store the loaded text back,
        // and so re-entrant calls return at once.
        _syncingPassword = true;
        _txtSeatPassword.Text = _lastPick is null ? "" : (_passwords.TryGetValue(_lastPick.Seat.Callsign, out var saved) ? saved : _lastPick.Password);
        _syncingPassword = false;
    }
    /// <summary>
    /// Writes the box text into both the callsign map and the pick. Does nothing when no pick is
    /// shown.
    /// </summary>
    private void SaveCurrentPassword()
    {
        if (_lastPick is null) return;
        var password = _txtSeatPassword.Text;
        _passwords[_lastPick.Seat.Callsign] = password;
        _lastPick.Password = password;
    }
    /// <summary>
    /// Checks local preconditions, then re-fetches seat state with the stored credentials so online
    /// flags are current, then logs into all checked seats in one request. Any failure leaves the
    /// form open with a red status. Success stores Session and closes the dialog with OK.
    /// </summary>
    private async Task EnterSeatAsync()
    {
        // Checked items come in list order, so the topmost checked seat is first in the callsign
        // list sent to the server.
        var checkedPicks = _lstSeats.CheckedItems.Cast<SeatPick>().ToList();
        if (checkedPicks.Count == 0) { ShowStatus("请至少勾选一个席位。", true); return; }
        if (_accountSeats is null || string.IsNullOrWhiteSpace(_controllerPassword)) { ShowStatus("请先验证管制 ID。", true); return; }
        _btnEnter.Enabled = false; _btnEnter.Text = "接入中…"; ShowStatus("正在检查席位在线状态…", false);
        try
        {
            var refreshed = await _api.AccountSeatsAsync(_accountSeats.ControllerId, _controllerPassword);
            if (!refreshed.Ok || !string.IsNullOrWhiteSpace(refreshed.Error)) { ShowStatus(string.IsNullOrWhiteSpace(refreshed.Error) ? "无法刷新席位状态。" : refreshed.Error, true); return; }
            _accountSeats = refreshed;
            foreach (var p in checkedPicks)
            {
                // Matched by callsign ignoring case. A checked seat missing from the refreshed
                // list keeps its earlier state.
                var fresh = refreshed.Seats.FirstOrDefault(s => s.Callsign.Equals(p.Seat.Callsign, StringComparison.OrdinalIgnoreCase));
                if (fresh is not null) p.Seat = fresh;
            }
            // Only the first online seat is reported. OnlineBy falls back to a generic label when
            // it is blank.
            var conflict = checkedPicks.FirstOrDefault(p => p.Seat.Online);
            if (conflict is not null) { ShowStatus($"席位 {conflict.Seat.Callsign} 当前由 {(string.IsNullOrWhiteSpace(conflict.Seat.OnlineBy) ? "其他管制" : conflict.Seat.OnlineBy)} 在线；网页端和客户端共用在线状态，请先在对应端退出。", true); return; }
            ShowStatus("正在用管制 ID 建立席位连接…", false);
            var result = await _api.AccountLoginAsync(_accountSeats.ControllerId, _controllerPassword, checkedPicks.Select(p => p.Seat.Callsign));
            if (!string.IsNullOrWhiteSpace(result.Error)) { ShowStatus(result.Error, true); return; }
            // Both a token and a primary seat are required before a session is built.
            if (string.IsNullOrWhiteSpace(result.Token) || result.Seat is null) { ShowStatus("服务端没有返回席位登录令牌。", true); return; }
            // When the server returns no seat list, the checked seats with their refreshed state
            // are used instead.
            Session = new LoginSession { Token = result.Token, Seat = result.Seat, Seats = result.Seats.Count > 0 ? result.Seats : checkedPicks.Select(p => p.Seat).ToList(), Voice = result.Voice, Account = result.ControllerId, AccountName = result.AccountName, Password = _controllerPassword };
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { ShowStatus($"席位登录失败：{ex.Message}", true); }
        finally { _btnEnter.Enabled = true; _btnEnter.Text = "进入席位"; }
    }
    private void SelectPick(SeatPick pick)
    {
        for (var i = 0; i < _lstSeats.Items.Count; i++)
            if (_lstSeats.Items[i] is SeatPick p && p.Seat.Callsign.Equals(pick.Seat.Callsign, StringComparison.OrdinalIgnoreCase))
            { _lstSeats.SelectedIndex = i; return; }
    }
    /// <summary>
    /// List item wrapping a seat. ToString supplies the text the checked list box shows, with a
    /// prefix when Assigned is set.
    /// </summary>
    private sealed class SeatPick
    {
        public AtcSeat Seat { get; set; } = new();
        public bool Assigned { get; set; }
        public string Password { get; set; } = "";
        public override string ToString() => (Assigned ? "[已绑定] " : "") + Seat.Display;
    }
    /// <summary>
    /// Errors show in red; other messages use the muted colour.
    /// </summary>
    private void ShowStatus(string text, bool error) { _lblStatus.ForeColor = error ? Theme.Red : Theme.Muted; _lblStatus.Text = text; }
    /// <summary>
    /// Disposes the API client when the dialog closes.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { _api.Dispose(); base.OnFormClosed(e); }
}
