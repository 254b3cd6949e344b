/*
 * Walks one AtcApi client through the seat flow against the shared server: seat list, wrong then
 * right passphrase, the logged-in seat's scope, attaching a second seat, a refused blank message
 * and logout.
 */
using JalreLor;

namespace JalreLor.Tests;

[Collection("server")]
public class AtcApiTests(StandInServer server)
{
    [Fact]
    public async Task SeatListSeatLoginAndAttach()
    {
        using var api = new AtcApi(server.Url);
        Assert.Equal(["ZSPD_TWR", "ZSPD_APP", "ZSPD_GND"], (await api.GetSeatsAsync()).Seats.Select(s => s.Callsign));
        var wrong = await api.LoginAsync("ZSPD_GND", "twr-pass");
        Assert.Equal("席位呼号或口令不正确", wrong.Error);
        // A refused login returns Error with an empty Token instead of throwing, unlike SayAsync
        // below, which throws AtcApiException.
        Assert.Equal("", wrong.Token);

        Assert.False(string.IsNullOrEmpty((await api.LoginAsync("ZSPD_GND", "gnd-pass")).Token));
        Assert.Equal("ZSPD_GND", (await api.GetTrafficAsync()).Scope!.Code);
        Assert.False(string.IsNullOrEmpty((await api.AttachAsync("ZSPD_TWR", "wrong")).Error));
        var attached = await api.AttachAsync("ZSPD_TWR", "twr-pass");
        Assert.True(attached.Ok);
        Assert.Equal(["ZSPD_GND", "ZSPD_TWR"], attached.Seats.Select(s => s.Callsign));
        Assert.All(attached.Seats, s => Assert.True(s.Online));

        var refused = await Assert.ThrowsAsync<AtcApiException>(() => api.SayAsync("*", " "));
        Assert.Equal((400, "消息内容不能为空"), (refused.StatusCode, refused.Message));
        var token = api.Get<string>("_token");
        await api.LogoutAsync();
        Assert.DoesNotContain((await api.GetSeatsAsync()).Seats, s => s.Online);
        // Putting the old token back shows that the server itself now refuses it with 401, not
        // merely that the client forgot it.
        api.SetToken(token);
        Assert.Equal(401, (await Assert.ThrowsAsync<AtcApiException>(() => api.GetTrafficAsync())).StatusCode);
    }
}
