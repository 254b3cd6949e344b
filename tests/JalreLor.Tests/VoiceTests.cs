/*
 * Checks that a voice token, obtained with the right passphrase, lets AtcVoiceClient join the
 * seat's channel. It also checks that an invalid token is refused with an error and a log entry.
 */
using JalreLor;

namespace JalreLor.Tests;

[Collection("server")]
public class VoiceTests(StandInServer server)
{
    [Fact]
    public async Task AVoiceTokenJoinsTheChannelABadOneIsRefused()
    {
        var session = await server.EnterAsync(StandInServer.Account, StandInServer.Passphrase, "ZSPD_APP");
        using var api = new AtcApi(server.Url);
        api.SetToken(session.Token);
        // The voice token is requested with the passphrase again, and a wrong one returns an error
        // instead of a token.
        Assert.False(string.IsNullOrEmpty((await api.VoiceTokenAsync("ZSPD_APP", "wrong")).Error));
        var token = await api.VoiceTokenAsync("ZSPD_APP", StandInServer.Passphrase);
        var log = new List<string>();
        var voice = new AtcVoiceClient(log.Add);

        Assert.True(await voice.ConnectAsync(session.Voice!, "ZSPD_APP", token.Token));
        Assert.True(voice.Connected);
        Assert.Equal("ZSPD_120.300", voice.Channel);
        // These machines have no audio devices: both are reported, and the connection stands.
        Assert.False(voice.MicOk || voice.SpeakerOk);
        // Asking to talk without a working microphone leaves MicOn false.
        voice.SetTalking(true);
        Assert.False(voice.MicOn);
        voice.Disconnect();
        Assert.False(voice.Connected);
        Assert.Equal("未连接", voice.Status);

        Assert.False(await voice.ConnectAsync(session.Voice!, "ZSPD_APP", "bad-token"));
        Assert.False(voice.Connected);
        Assert.Equal("语音 token 无效或已过期", voice.LastError);
        Assert.Contains("语音连接中断：语音 token 无效或已过期", log);
        await server.LogoutAsync(session.Token);
    }
}
