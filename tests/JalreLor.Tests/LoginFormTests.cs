/*
 * Drives LoginForm through its private handlers against the shared server, covering prefill from
 * saved credentials, account verification, a seat held by another controller, seat entry and the
 * error statuses. Each test runs on the UI thread via Ui.Run and reads controls through
 * reflection. It logs out any session it opened so later tests find the seats free.
 */
using JalreLor;

namespace JalreLor.Tests;

[Collection("server")]
public class LoginFormTests(StandInServer server)
{
    static string Status(LoginForm form) => form.Get<Label>("_lblStatus").Text;

    /// <summary>
    /// Showing the form creates its controls before the fields are filled; the caller owns and
    /// disposes the form.
    /// </summary>
    static LoginForm Open(string id, string passphrase)
    {
        var form = new LoginForm();
        form.Show();
        form.Get<TextBox>("_txtControllerId").Text = id;
        form.Get<TextBox>("_txtPassword").Text = passphrase;
        return form;
    }

    [Fact]
    public void SavedCredentialsPrefillTheDialogAndUncheckingForgetsThem() => Ui.Run(() =>
    {
        AtcCredentialStore.Save(StandInServer.Account, StandInServer.Passphrase);
        using var form = new LoginForm();
        Assert.Equal(StandInServer.Account, form.Get<TextBox>("_txtControllerId").Text);
        Assert.Equal(StandInServer.Passphrase, form.Get<TextBox>("_txtPassword").Text);
        var remember = form.Get<CheckBox>("_chkRemember");
        Assert.True(remember.Checked);
        remember.Checked = false;
        Assert.Null(AtcCredentialStore.Load());
    });

    [Fact]
    public void SeatsOnlineElsewhereStartUncheckedConflictThenEnter() => Ui.Run(async () =>
    {
        var other = await server.EnterAsync("XWY_CTL654321", "second-pass", "ZSPD_APP");
        // The padded lower-case ID still verifies, and the credentials saved afterwards carry the
        // canonical account name.
        using var form = Open(" xwy_ctl123456 ", StandInServer.Passphrase);
        await form.CallAsync("LoginAccountAsync");
        Assert.True(form.Get<Panel>("_seatPanel").Visible);
        Assert.Equal((StandInServer.Account, StandInServer.Passphrase), AtcCredentialStore.Load());
        var seats = form.Get<CheckedListBox>("_lstSeats");
        // Each item's text has the callsign as its second space-separated word. ZSPD_APP is
        // already held by the other account, so it is listed but starts unchecked and names its
        // holder.
        Assert.Equal(["ZSPD_TWR", "ZSPD_APP", "ZSPD_GND"], seats.Items.Cast<object>().Select(i => i.ToString()!.Split(' ')[1]));
        Assert.Equal([true, false, true], Enumerable.Range(0, 3).Select(seats.GetItemChecked));
        Assert.Contains("第二管制员", seats.Items[1].ToString());

        // Forcing the held seat into the request makes entry fail with a conflict status and
        // leaves Session null.
        seats.SetItemChecked(1, true);
        await form.CallAsync("EnterSeatAsync");
        Assert.Contains("席位 ZSPD_APP 当前由", Status(form));
        Assert.Null(form.Session);

        await server.LogoutAsync(other.Token);
        await form.CallAsync("EnterSeatAsync");
        // Once the other account logs out, the same request succeeds, and the session's current
        // seat is the first one listed, ZSPD_TWR.
        var session = form.Session!;
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.False(string.IsNullOrEmpty(session.Token));
        Assert.Equal(["ZSPD_TWR", "ZSPD_APP", "ZSPD_GND"], session.Seats.Select(s => s.Callsign));
        Assert.Equal("ZSPD_TWR", session.Seat.Callsign);
        Assert.Equal("118.100", session.Voice!.Freq);
        await server.LogoutAsync(session.Token);
    });

    [Fact]
    public void VerificationAndSeatEntryReportTheirMistakes() => Ui.Run(async () =>
    {
        // An empty passphrase gets its own status message, distinct from the one for a wrong
        // passphrase.
        using var form = Open(StandInServer.Account, "");
        await form.CallAsync("LoginAccountAsync");
        Assert.Equal("请填写管制 ID 和管制口令。", Status(form));
        form.Get<TextBox>("_txtPassword").Text = "wrong";
        await form.CallAsync("LoginAccountAsync");
        Assert.Equal("管制 ID 或口令不正确", Status(form));
        Assert.False(form.Get<Panel>("_seatPanel").Visible);

        form.Get<TextBox>("_txtPassword").Text = StandInServer.Passphrase;
        await form.CallAsync("LoginAccountAsync");
        var seats = form.Get<CheckedListBox>("_lstSeats");
        for (var i = 0; i < seats.Items.Count; i++) seats.SetItemChecked(i, false);
        await form.CallAsync("EnterSeatAsync");
        Assert.Equal("请至少勾选一个席位。", Status(form));
        Assert.Null(form.Session);

        // The back button is found by its caption and clicked, which switches the visible panel
        // back to the account fields.
        form.Get<Panel>("_seatPanel").Controls.OfType<Button>().Single(b => b.Text == "返回账号登录").PerformClick();
        Assert.True(form.Get<Panel>("_accountPanel").Visible);
        Assert.False(form.Get<Panel>("_seatPanel").Visible);
    });
}
