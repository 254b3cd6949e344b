/*
 * Keeps one voice-channel connection over a WebSocket. ConnectAsync builds the relay URL from the
 * token and callsign, waits for the relay's join answer to learn the channel, opens the speaker
 * and microphone, and starts a background receive loop. Received binary frames go into a playback
 * buffer that the speaker drains. Microphone buffers are sent only while MicOn is set, chained so
 * that one send runs at a time. Disconnect clears _ws before closing, and the receive loop checks
 * _ws, so a connection the client dropped itself is not reported as a failure.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using NAudio.Wave;

namespace JalreLor;

/// <summary>
/// 语音频道客户端：WebSocket 连到语音中继，收到的 PCM 帧经扬声器播放，按住说话时把麦克风采集的 PCM 发出。
/// 没有音频设备时 MicOk / SpeakerOk 为 false，连接照常保持。
/// </summary>
public sealed class AtcVoiceClient(Action<string> log)
{
    /// <summary>
    /// 16 kHz, 16-bit, mono PCM for both capture and playback, so a 60 ms microphone buffer is
    /// 16000 × 2 × 0.06 = 1920 bytes; received frames are queued as this format.
    /// </summary>
    private static readonly WaveFormat Format = new(16000, 16, 1);
    /// <summary>
    /// Set only after a successful join and nulled by Disconnect; ReceiveLoopAsync and OnMicData
    /// both compare against it to find the live socket.
    /// </summary>
    private ClientWebSocket? _ws;
    private WaveOutEvent? _speaker;
    private BufferedWaveProvider? _playback;
    private WaveInEvent? _mic;
    /// <summary>
    /// _sending is the tail of a chain of sends; appending under _sendGate stops two microphone
    /// callbacks from reading the same tail and starting overlapping sends.
    /// </summary>
    private readonly object _sendGate = new();
    private Task _sending = Task.CompletedTask;

    public bool Connected { get; private set; }
    public string Status { get; private set; } = "未连接";
    public string Channel { get; private set; } = "";
    public string LastError { get; private set; } = "";
    public bool MicOk => _mic is not null;
    public bool MicOn { get; private set; }
    public bool SpeakerOk => _speaker is not null;

    /// <summary>
    /// Returns true once the relay has answered the join. On any failure the new socket is
    /// disposed, Fail records LastError and logs it, and the result is false. An existing
    /// connection is always dropped first.
    /// </summary>
    public async Task<bool> ConnectAsync(VoiceInfo voice, string callsign, string token)
    {
        Disconnect();
        LastError = "";
        Status = "连接中";
        var ws = new ClientWebSocket();
        try
        {
            // A Url without '?' gets "?token=…&callsign=…" and one that already has a query gets
            // "&token=…"; both values are percent-escaped.
            var url = voice.Url + (voice.Url.Contains('?') ? "&" : "?") +
                      "token=" + Uri.EscapeDataString(token) + "&callsign=" + Uri.EscapeDataString(callsign);
            await ws.ConnectAsync(new Uri(url), CancellationToken.None);
            // The relay answers the join with {"channel": ...}, or closes with its reason.
            var (type, data) = await ReceiveAsync(ws);
            // A close during the join becomes an exception with the relay's reason, or a fixed
            // message when the reason is blank, and ends up in the catch below.
            if (type == WebSocketMessageType.Close)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(ws.CloseStatusDescription) ? "语音服务拒绝连接" : ws.CloseStatusDescription);
            // A first frame that is not valid JSON throws here and is reported like any other join
            // failure.
            using var join = JsonDocument.Parse(data);
            // The relay's channel wins; voice.Channel is used only when the property is absent,
            // and an explicit JSON null gives an empty channel.
            Channel = join.RootElement.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "" : voice.Channel;
        }
        catch (Exception ex)
        {
            // Not yet stored in _ws, so it is disposed here; Fail's Disconnect then finds no
            // socket to abort.
            ws.Dispose();
            Fail(ex.Message);
            return false;
        }
        _ws = ws;
        Connected = true;
        Status = "频道 " + Channel;
        // Devices open only after the join, and their failures are logged without ending the
        // connection.
        OpenDevices();
        // Not awaited; the loop runs until the socket closes or errors and reports through Fail
        // itself.
        _ = ReceiveLoopAsync(ws);
        return true;
    }

    /// <summary>
    /// MicOn becomes true only with a live connection and a working microphone, so callers can read
    /// MicOn to see whether push-to-talk took effect.
    /// </summary>
    public void SetTalking(bool on) => MicOn = on && Connected && MicOk;

    /// <summary>
    /// Safe to call repeatedly: with no socket it still resets the state and closes the devices.
    /// Because _ws is cleared before Abort, the receive that Abort interrupts is treated as a quiet
    /// drop by ReceiveLoopAsync.
    /// </summary>
    public void Disconnect()
    {
        var ws = _ws;
        _ws = null;
        Connected = false;
        MicOn = false;
        Status = "未连接";
        CloseDevices();
        if (ws is null) return;
        try { ws.Abort(); ws.Dispose(); } catch { }
    }

    /// <summary>
    /// Keeps the reason in LastError after Disconnect has reset Status, so the caller can show why
    /// the connection ended.
    /// </summary>
    private void Fail(string reason)
    {
        Disconnect();
        LastError = reason;
        log("语音连接中断：" + reason);
    }

    /// <summary>
    /// Plays binary frames and ignores text frames after the join; any receive error or close ends
    /// the loop with a reason.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws)
    {
        string reason;
        try
        {
            while (true)
            {
                var (type, data) = await ReceiveAsync(ws);
                if (type == WebSocketMessageType.Close) { reason = ws.CloseStatusDescription ?? "语音服务关闭了连接"; break; }
                // _playback is null after CloseDevices, so frames that arrive late are dropped.
                if (type == WebSocketMessageType.Binary) _playback?.AddSamples(data, 0, data.Length);
            }
        }
        catch (Exception ex) { reason = ex.Message; }
        // A connection this client dropped itself ends quietly.
        if (ReferenceEquals(ws, _ws)) Fail(reason);
    }

    /// <summary>
    /// Reassembles one whole message from fragments of up to 16384 bytes each. It stops early on a
    /// Close, and the returned type is that of the last fragment read.
    /// </summary>
    private static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(ClientWebSocket ws)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
        return (result.MessageType, message.ToArray());
    }

    /// <summary>
    /// Each device is opened on its own: a failure is logged and leaves only that field null.
    /// </summary>
    private void OpenDevices()
    {
        try
        {
            // DiscardOnBufferOverflow drops incoming audio when the buffer is full instead of
            // throwing, for when the speaker falls behind the relay.
            _playback = new BufferedWaveProvider(Format) { DiscardOnBufferOverflow = true };
            _speaker = new WaveOutEvent();
            _speaker.Init(_playback);
            _speaker.Play();
        }
        catch (Exception ex)
        {
            try { _speaker?.Dispose(); } catch { }
            _speaker = null;
            log("扬声器不可用：" + ex.Message);
        }
        try
        {
            // Recording runs from connect to disconnect, even while not talking; OnMicData drops
            // buffers while MicOn is false.
            _mic = new WaveInEvent { WaveFormat = Format, BufferMilliseconds = 60 };
            _mic.DataAvailable += OnMicData;
            _mic.StartRecording();
        }
        catch (Exception ex)
        {
            try { _mic?.Dispose(); } catch { }
            _mic = null;
            log("麦克风不可用：" + ex.Message);
        }
    }

    private void CloseDevices()
    {
        try { _mic?.StopRecording(); _mic?.Dispose(); } catch { }
        try { _speaker?.Stop(); _speaker?.Dispose(); } catch { }
        _mic = null;
        _speaker = null;
        // Clearing _playback also stops ReceiveLoopAsync from queuing more audio.
        _playback = null;
    }

    /// <summary>Only while talking; frames go out one after another, as a WebSocket allows one send at a time.</summary>
    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        // The pattern both checks that the socket is open and captures it, so a concurrent
        // Disconnect that nulls _ws does not change the socket used for this frame.
        if (!MicOn || _ws is not { State: WebSocketState.Open } ws) return;
        // The bytes are copied because e.Buffer belongs to the capture device and the queued send
        // may run later.
        var frame = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, frame, 0, e.BytesRecorded);
        lock (_sendGate)
            _sending = _sending.ContinueWith(_ => ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, CancellationToken.None)).Unwrap();
    }
}
