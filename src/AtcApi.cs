using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalreLor;

public sealed class AtcApi : IDisposable
{
    public const string OriginIp = "203.0.113.10";

    private readonly HttpClient _http;
    private string _token = "";

    public string BaseUrl { get; }

    public AtcApi(string baseUrl, string? directIp = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(6),
            UseProxy = false,
        };
        if (!string.IsNullOrWhiteSpace(directIp) &&
            System.Net.IPAddress.TryParse(directIp, out var origin))
        {
            // 指定主机优先直连源站 IP，失败时回落到普通解析连接。
            handler.ConnectCallback = async (context, ct) =>
            {
                if (!context.DnsEndPoint.Host.Equals("ctrl.atc-service.example", StringComparison.OrdinalIgnoreCase))
                    return await ConnectTcpAsync(context.DnsEndPoint, ct);

                var s = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Stream,
                    System.Net.Sockets.ProtocolType.Tcp)
                {
                    NoDelay = true,
                };
                try
                {
                    await s.ConnectAsync(origin, context.DnsEndPoint.Port, ct);
                    return new System.Net.Sockets.NetworkStream(s, ownsSocket: true);
                }
                catch
                {
                    s.Dispose();
                    return await ConnectTcpAsync(context.DnsEndPoint, ct);
                }
            };
        }

        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(BaseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(12),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("JalreLor/0.1");
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    private static async ValueTask<Stream> ConnectTcpAsync(
        System.Net.DnsEndPoint endPoint, CancellationToken ct)
    {
        var s = new System.Net.Sockets.Socket(
            System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp)
        {
            NoDelay = true,
        };
        try { await s.ConnectAsync(endPoint, ct); }
        catch { s.Dispose(); throw; }
        return new System.Net.Sockets.NetworkStream(s, ownsSocket: true);
    }

    public void SetToken(string token) => _token = token ?? "";
    public void ClearToken() => _token = "";

    /// <summary>公开 seats（不鉴权）。</summary>
    public async Task<AtcSeatsResponse> GetSeatsAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/ctrl/voice/seats");
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<AtcSeatsResponse>(resp, ct);
    }

    public async Task<LoginResponse> LoginAsync(string callsign, string password, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { callsign, password });
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/ctrl/login")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        LoginResponse parsed;
        try { parsed = JsonSerializer.Deserialize<LoginResponse>(text, JsonOptions) ?? new LoginResponse(); }
        catch (JsonException) { parsed = new LoginResponse(); }

        if (!resp.IsSuccessStatusCode)
        {
            if (string.IsNullOrWhiteSpace(parsed.Error))
            {
                try
                {
                    var e = JsonSerializer.Deserialize<ErrorResponse>(text, JsonOptions);
                    parsed.Error = e?.Error ?? $"HTTP {(int)resp.StatusCode}";
                }
                catch { parsed.Error = $"HTTP {(int)resp.StatusCode}"; }
            }
            return parsed;
        }

        if (!string.IsNullOrWhiteSpace(parsed.Token)) SetToken(parsed.Token);
        return parsed;
    }

    /// <summary>查询账号可用的台位（不占用席位）。</summary>
    public async Task<AccountSeatsResponse> AccountSeatsAsync(string controllerId, string password, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { controllerId, password });
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/ctrl/account/seats")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        AccountSeatsResponse result;
        try { result = JsonSerializer.Deserialize<AccountSeatsResponse>(text, JsonOptions) ?? new AccountSeatsResponse(); }
        catch (JsonException) { result = new AccountSeatsResponse(); }
        if (!resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(result.Error))
            result.Error = await ErrorTextAsync(resp, text, ct);
        return result;
    }

    /// <summary>占用席位并登录；返回 token 时保存下来。</summary>
    public async Task<AccountLoginResponse> AccountLoginAsync(
        string controllerId, string password, IEnumerable<string> seats, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { controllerId, password, seats });
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/ctrl/account/login")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        AccountLoginResponse result;
        try { result = JsonSerializer.Deserialize<AccountLoginResponse>(text, JsonOptions) ?? new AccountLoginResponse(); }
        catch (JsonException) { result = new AccountLoginResponse(); }
        if (!resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(result.Error))
            result.Error = await ErrorTextAsync(resp, text, ct);
        if (!string.IsNullOrWhiteSpace(result.Token)) SetToken(result.Token);
        return result;
    }

    public async Task<VoiceTokenResponse> VoiceTokenAsync(string callsign, string password, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { callsign, password });
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/voice/token")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        AddToken(req);
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        VoiceTokenResponse result;
        try { result = JsonSerializer.Deserialize<VoiceTokenResponse>(text, JsonOptions) ?? new VoiceTokenResponse(); }
        catch (JsonException) { result = new VoiceTokenResponse(); }
        if (!resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(result.Error))
            result.Error = await ErrorTextAsync(resp, text, ct);
        return result;
    }

    public async Task<AttachResponse> AttachAsync(string callsign, string password, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { callsign, password });
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/ctrl/attach")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        AddToken(req);
        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        AttachResponse result;
        try { result = JsonSerializer.Deserialize<AttachResponse>(text, JsonOptions) ?? new AttachResponse(); }
        catch (JsonException) { result = new AttachResponse(); }
        if (!resp.IsSuccessStatusCode && string.IsNullOrWhiteSpace(result.Error))
            result.Error = await ErrorTextAsync(resp, text, ct);
        return result;
    }

    public async Task<int> PingAsync(CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/ctrl/ping");
        using var resp = await _http.SendAsync(req, ct);
        sw.Stop();
        if (!resp.IsSuccessStatusCode)
            throw new AtcApiException((int)resp.StatusCode, "API ping 失败");
        return (int)sw.ElapsedMilliseconds;
    }

    public async Task<TrafficResponse> GetTrafficAsync(string scope = "near", CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/ctrl/traffic?scope=" + Uri.EscapeDataString(scope));
        AddToken(req);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<TrafficResponse>(resp, ct);
    }

    public async Task<InboxResponse> GetInboxAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/ctrl/inbox");
        AddToken(req);
        using var resp = await _http.SendAsync(req, ct);
        return await ReadAsync<InboxResponse>(resp, ct);
    }

    public async Task<string> SayAsync(string to, string text, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new { to, text });
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/ctrl/say")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        AddToken(req);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new AtcApiException((int)resp.StatusCode, await ErrorTextAsync(resp, ct));
        return await resp.Content.ReadAsStringAsync(ct);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/ctrl/logout")
        {
            Content = new StringContent("{}", Encoding.UTF8, "application/json"),
        };
        AddToken(req);
        try { using var resp = await _http.SendAsync(req, ct); }
        finally { ClearToken(); }
    }

    private void AddToken(HttpRequestMessage req)
    {
        if (!string.IsNullOrWhiteSpace(_token))
            req.Headers.Add("x-ctrl-token", _token);
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await ErrorTextAsync(resp, text, ct);
            throw new AtcApiException((int)resp.StatusCode, err);
        }

        if (string.IsNullOrWhiteSpace(text))
            throw new AtcApiException(204, "服务器返回空响应");
        try
        {
            var value = JsonSerializer.Deserialize<T>(text, JsonOptions);
            if (value is null) throw new AtcApiException(204, "服务器返回空 JSON");
            return value;
        }
        catch (JsonException ex)
        {
            throw new AtcApiException((int)resp.StatusCode, $"JSON 解析失败: {ex.Message}");
        }
    }

    private static async Task<string> ErrorTextAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var body = await resp.Content.ReadAsStringAsync(ct);
        return await ErrorTextAsync(resp, body, ct);
    }

    private static Task<string> ErrorTextAsync(HttpResponseMessage resp, string body, CancellationToken ct)
    {
        try
        {
            var err = JsonSerializer.Deserialize<ErrorResponse>(body, JsonOptions);
            if (err is not null && !string.IsNullOrWhiteSpace(err.Error))
                return Task.FromResult(err.Error);
        }
        catch { }

        var trimmed = body.Trim();
        return Task.FromResult(string.IsNullOrWhiteSpace(trimmed)
            ? $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}"
            : trimmed);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public void Dispose() => _http.Dispose();
}
