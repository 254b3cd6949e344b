/*
 * Drives a real AtcForm against the shared server. Each test opens the console on one account's
 * three seats, waits for traffic, then reaches the form's private controls and methods by name to
 * act as a user would and check what is shown. All tests share the server, so OpenAsync first
 * waits until no seat is online; a test that leaves its seats online makes the next one wait.
 */
using JalreLor;

namespace JalreLor.Tests;

[Collection("server")]
public class AtcFormTests(StandInServer server)
{
    /// <summary>Opens the console on the account's seats and waits for its first traffic picture.</summary>
    async Task<AtcForm> OpenAsync()
    {
        await Ui.Until(SeatsFree, "the seats to be free");
        var form = new AtcForm(await server.EnterAsync(StandInServer.Account, StandInServer.Passphrase, "ZSPD_TWR", "ZSPD_APP", "ZSPD_GND"));
        form.Show();
        // Waits for the first rows so that every test starts with a filled grid.
        await Ui.Until(() => Grid(form).Rows.Count > 0, "traffic");
        return form;
    }

    bool SeatsFree()
    {
        using var api = new AtcApi(server.Url);
        // Task.Run runs the call on a pool thread, so blocking on .Result does not need this
        // thread's synchronization context to resume the awaits inside GetSeatsAsync.
        return !Task.Run(() => api.GetSeatsAsync()).Result.Seats.Any(s => s.Online);
    }

    static DataGridView Grid(AtcForm form) => form.Get<DataGridView>("_grid");
    static string Log(AtcForm form) => form.Get<TextBox>("_txtLog").Text;
    /// <summary>
    /// Each row's Tag holds the TrafficItem it shows, which these helpers read instead of parsing
    /// cell text.
    /// </summary>
    static List<string> Callsigns(AtcForm form) => Grid(form).Rows.Cast<DataGridViewRow>().Select(r => ((TrafficItem)r.Tag).Callsign).ToList();

    static void Select(AtcForm form, string callsign)
    {
        var grid = Grid(form);
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => ((TrafficItem)r.Tag).Callsign == callsign).Cells[0];
    }

    /// <summary>Ends the session, closing the warning box that it shows from a timer, as the box's own loop runs.</summary>
    static async Task CloseWarningAsync(Func<Task> loseSession)
    {
        var closed = 0;
        using var closer = new System.Windows.Forms.Timer { Interval = 50 };
        closer.Tick += (_, _) =>
        {
            // Closes every open form whose type name contains MessageBox and counts it; the
            // assertion below demands exactly one, so a missing or repeated warning fails.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList()) { box.Close(); closed++; }
        };
        closer.Start();
        await loseSession();
        Assert.Equal(1, closed);
    }

    [Fact]
    public void TrafficFillsTheGridEmergencyFirstAndTheFilterNarrowsIt() => Ui.Run(async () =>
    {
        using var form = await OpenAsync();
        var rows = Grid(form).Rows.Cast<DataGridViewRow>().Select(r => (TrafficItem)r.Tag).ToList();
        // Seven aircraft: the single emergency, CHH7077, comes first with the warning colour, and
        // the rest are sorted by ascending distance.
        Assert.Equal(7, rows.Count);
        Assert.Equal("CHH7077", rows[0].Callsign);
        Assert.Equal(rows.Skip(1).OrderBy(i => i.Dist), rows.Skip(1));
        Assert.Equal("航班：7 · 范围内 6 · 紧急 1", form.Get<ToolStripStatusLabel>("_statusTraffic").Text);
        Assert.Equal(Color.FromArgb(138, 24, 30), Grid(form).Rows[0].DefaultCellStyle.BackColor);
        // Setting Text alone must refilter, with no key press; the lower-case "mu" has to match
        // both CES flights, whose flight numbers begin MU.
        form.Get<TextBox>("_txtFilter").Text = "mu";
        Assert.Equal(["CES5101", "CES2203"], Callsigns(form));
        form.Get<TextBox>("_txtFilter").Text = "进近";
        Assert.Equal(["CCA1801"], Callsigns(form));
        form.Get<TextBox>("_txtFilter").Text = "";
        Assert.Equal(7, Grid(form).Rows.Count);
        form.Close();
    });

    [Fact]
    public void SelectingAFlightFillsTheDetailAndQuickCommandsSendOrRefuse() => Ui.Run(async () =>
    {
        using var form = await OpenAsync();
        Select(form, "CCA1801");
        var detail = form.Get<TextBox>("_txtDetail").Text;
        Assert.Contains("CA1801", detail);
        Assert.Contains("B-2086", detail);
        Assert.Contains("ZBAA → ZSPD", detail);
        // A double-click prefills the message with the callsign and a trailing space, ready for
        // the instruction.
        form.Get<DataGridView>("_grid").Call("OnCellDoubleClick", new DataGridViewCellEventArgs(0, Grid(form).CurrentRow!.Index));
        Assert.Equal("CCA1801 ", form.Get<TextBox>("_txtMessage").Text);

        var radarTarget = Grid(form).Rows.Cast<DataGridViewRow>().Select(r => (TrafficItem)r.Tag).First(i => i.Callsign == "CES5101");
        // Invokes the radar's TargetActivated delegate directly, as a click on a target would,
        // which must set the recipient and show that flight's detail.
        form.Get<RadarPanel>("_radar").Get<Action<TrafficItem>>("TargetActivated")(radarTarget);
        Assert.Equal("CES5101", form.Get<ComboBox>("_cboTo").Text);
        Assert.Contains("MU5101", form.Get<TextBox>("_txtDetail").Text);
        Select(form, "CCA1801");
        await form.CallAsync("RunQuickCommandAsync", "landing");
        Assert.Contains("[发送] ZSPD_TWR → CCA1801: CCA1801，可以落地，脱离跑道报", Log(form));
        // JAL081 lies outside every seat's scope, so the command is refused with the distance in
        // the log and nothing is sent to it.
        Select(form, "JAL081");
        await form.CallAsync("RunQuickCommandAsync", "landing");
        Assert.Contains("常用指令：JAL081 不在本席位管制范围（距 ZSPD", Log(form));
        Assert.DoesNotContain("→ JAL081", Log(form));
        Grid(form).CurrentCell = null;
        await form.CallAsync("RunQuickCommandAsync", "report");
        Assert.Contains("常用指令：请先在左侧航班列表选择一架航空器。", Log(form));
        form.Close();
    });

    [Fact]
    public void ASentMessageComesBackIntoTheLogOnce() => Ui.Run(async () =>
    {
        using var form = await OpenAsync();
        // With no recipient the message must come back addressed to *.
        form.Get<ComboBox>("_cboTo").Text = "";
        // A Guid keeps the text unique, because the shared inbox still holds messages from earlier
        // tests.
        form.Get<TextBox>("_txtMessage").Text = "全体注意 " + Guid.NewGuid();
        var text = form.Get<TextBox>("_txtMessage").Text;
        form.Get<TextBox>("_txtMessage").Call("OnKeyDown", new KeyEventArgs(Keys.Enter | Keys.Control));
        await Ui.Until(() => form.Get<TextBox>("_txtMessage").Text == "", "the message to go");
        // Two refreshes check that an inbox item already shown is not logged again.
        await form.CallAsync("RefreshInboxAsync");
        await form.CallAsync("RefreshInboxAsync");
        Assert.Single(Log(form).Split('\n'), l => l.Contains($"[消息] ZSPD_TWR → *: {text}"));
        Assert.Matches(@"收件箱 [1-9]\d* 条", form.Get<Label>("_lblInbox").Text);
        form.Close();
    });

    [Fact]
    public void ThreeFailedPingsOrARejectedTokenEndTheSession() => Ui.Run(async () =>
    {
        using (var form = await OpenAsync())
        {
            var token = form.Get<string>("_token");
            // The timer is stopped so that only the three manual pings below count.
            form.Get<System.Windows.Forms.Timer>("_pingTimer").Stop();
            // Every ping fails against this address; two failures only change the status text, and
            // the third ends the session with a warning.
            form.Set("_api", new AtcApi(server.Url + "/unreachable"));
            await form.CallAsync("RefreshPingAsync");
            await form.CallAsync("RefreshPingAsync");
            Assert.False(form.NeedsRelogin);
            Assert.Equal("延时：不可达", form.Get<ToolStripStatusLabel>("_statusPing").Text);
            await CloseWarningAsync(() => form.CallAsync("RefreshPingAsync"));
            Assert.True(form.NeedsRelogin);
            Assert.Contains("连续 3 次无法连接", Log(form));
            // The session is ended on the server as well, or the next OpenAsync would wait for its
            // seats.
            await server.LogoutAsync(token);
        }
        using (var form = await OpenAsync())
        {
            await server.LogoutAsync(form.Get<string>("_token"));
            // A traffic poll refused with 401 must end the session after a single attempt.
            await CloseWarningAsync(() => form.CallAsync("RefreshTrafficAsync"));
            Assert.True(form.NeedsRelogin);
            Assert.Contains("席位登录令牌已失效（HTTP 401）", Log(form));
        }
    });

    [Fact]
    public void TheConsoleConnectsVoiceOnLoadAndItsButtonTogglesItOrShowsAFailure() => Ui.Run(async () =>
    {
        using var form = await OpenAsync();
        var label = form.Get<Label>("_lblVoice");
        await Ui.Until(() => label.Text.Contains("ZSPD_118.100"), "voice");
        // Expects a machine with neither microphone nor speaker: voice connects anyway and the
        // label names both as unavailable.
        Assert.Equal("语音：ZSPD_118.100 · 麦克风不可用 / 扬声器不可用", label.Text);
        form.Call("OnKeyDown", new KeyEventArgs(Keys.F10));
        Assert.Contains("麦克风设备不可用，无法按住说话。", Log(form));
        var button = form.Get<Button>("_btnVoice");
        button.PerformClick();
        Assert.Equal("语音：未连接", label.Text);
        Assert.Equal("连接语音", button.Text);
        button.PerformClick();
        await Ui.Until(() => label.Text.Contains("ZSPD_118.100"), "voice again");

        // Voice is disconnected, then reconnected through an API with nothing listening, so the
        // voice token request fails; the button must be usable again afterwards.
        button.PerformClick();
        var api = form.Get<AtcApi>("_api");
        form.Set("_api", new AtcApi("http://127.0.0.1:1"));
        await form.CallAsync("ConnectVoiceAsync");
        Assert.Equal("语音：连接失败", label.Text);
        Assert.Equal("连接语音", button.Text);
        Assert.True(button.Enabled);
        Assert.Contains("语音连接失败：", Log(form));
        // The working API is restored so that closing the form still reaches the server.
        form.Set("_api", api);
        form.Close();
    });

    [Fact]
    public void F11TogglesWindowedAndQuitLogsOut() => Ui.Run(async () =>
    {
        using var form = await OpenAsync();
        // F11 goes windowed, Escape leaves a windowed console as it is, F11 returns to borderless,
        // and Escape then leaves borderless for windowed.
        form.Call("OnKeyDown", new KeyEventArgs(Keys.F11));
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        form.Call("OnKeyDown", new KeyEventArgs(Keys.Escape));
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        form.Call("OnKeyDown", new KeyEventArgs(Keys.F11));
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        form.Call("OnKeyDown", new KeyEventArgs(Keys.Escape));
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);

        // Quit logs out on purpose, so no relogin is asked for and the seats go offline on the
        // server.
        form.Get<Button>("_btnQuit").PerformClick();
        Assert.False(form.NeedsRelogin);
        await Ui.Until(SeatsFree, "the seats to go offline");
    });
}
