// Stand-in for the control server and its voice relay, which can't be had here. It serves the wire
// contract that the client's AtcApi and AtcVoiceClient speak and does the work itself from a seed
// file: passphrase checks, session tokens, seats online per session and their conflicts, traffic
// moved from the seed by speed and heading, scopes, the inbox, voice tokens, and a relay that
// forwards PCM frames to the other members of a channel.
// Run: dotnet AtcServer.dll --urls http://127.0.0.1:5080 --seed seed.json (loopback only).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets();
var seedFile = app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var state = new State(seed);
IResult Error(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);

app.MapGet("/api/ctrl/ping", () => new { ok = true });

app.MapGet("/api/ctrl/voice/seats", () => { lock (state) return new { seats = seed.Seats.Select(state.View).ToList() }; });

app.MapPost("/api/ctrl/login", (Credentials body) =>
{
    lock (state)
    {
        var seat = state.Seat(body.Callsign);
        if (seat is null || seat.Password != body.Password) return Error(401, "席位呼号或口令不正确");
        if (state.Online.ContainsKey(seat.Callsign)) return Error(409, $"席位 {seat.Callsign} 已在线");
        return Results.Json(new { token = state.Open(null, [seat]).Token });
    }
});

app.MapPost("/api/ctrl/account/seats", (AccountBody body) =>
{
    lock (state)
    {
        var account = state.Account(body.ControllerId, body.Password);
        if (account is null) return Error(401, "管制 ID 或口令不正确");
        return Results.Json(new { ok = true, controllerId = account.ControllerId, name = account.Name, seats = account.Seats.Select(c => state.View(state.Seat(c)!)).ToList() });
    }
});

app.MapPost("/api/ctrl/account/login", (AccountBody body, HttpRequest req) =>
{
    lock (state)
    {
        var account = state.Account(body.ControllerId, body.Password);
        if (account is null) return Error(401, "管制 ID 或口令不正确");
        var wanted = body.Seats ?? [];
        var foreign = wanted.FirstOrDefault(c => !account.Seats.Contains(c, StringComparer.OrdinalIgnoreCase));
        if (wanted.Count == 0 || foreign is not null) return Error(400, $"席位 {foreign} 不属于管制 ID {account.ControllerId}");
        var seats = wanted.Select(c => state.Seat(c)!).ToList();
        var busy = seats.FirstOrDefault(s => state.Online.ContainsKey(s.Callsign));
        if (busy is not null) return Error(409, $"席位 {busy.Callsign} 当前由 {state.Online[busy.Callsign].Name} 在线");
        var session = state.Open(account, seats);
        var primary = seats[0];
        var voice = primary.Freq is null ? null : new { url = $"ws://{req.Host}/voice", freq = primary.Freq, channel = State.Channel(primary) };
        return Results.Json(new { token = session.Token, seat = state.View(primary), seats = seats.Select(state.View).ToList(), voice, controllerId = account.ControllerId, accountName = account.Name });
    }
});

app.MapPost("/api/voice/token", (Credentials body, HttpRequest req) =>
{
    lock (state)
    {
        var session = state.Auth(req);
        if (session is null) return Error(401, "会话无效");
        var seat = session.Seats.FirstOrDefault(s => s.Callsign.Equals(body.Callsign, StringComparison.OrdinalIgnoreCase));
        if (seat is null || body.Password != (session.Account?.Password ?? seat.Password)) return Error(401, "语音认证失败：席位或口令不正确");
        var token = Guid.NewGuid().ToString("N");
        state.VoiceGrants[token] = new VoiceGrant(seat.Callsign, State.Channel(seat), DateTime.UtcNow.AddSeconds(seed.VoiceTokenSeconds));
        return Results.Json(new { token, expiresIn = seed.VoiceTokenSeconds });
    }
});

app.MapPost("/api/ctrl/attach", (Credentials body, HttpRequest req) =>
{
    lock (state)
    {
        var session = state.Auth(req);
        var seat = state.Seat(body.Callsign);
        if (session is null || seat is null || seat.Password != body.Password) return Error(401, "会话无效或席位口令不正确");
        if (state.Online.TryGetValue(seat.Callsign, out var holder) && holder != session) return Error(409, $"席位 {seat.Callsign} 当前由 {holder.Name} 在线");
        if (!session.Seats.Contains(seat)) session.Seats.Add(seat);
        state.Online[seat.Callsign] = session;
        return Results.Json(new { ok = true, seats = session.Seats.Select(state.View).ToList() });
    }
});

app.MapGet("/api/ctrl/traffic", (HttpRequest req, string? scope) =>
{
    lock (state)
    {
        var session = state.Auth(req);
        return session is null ? Error(401, "会话无效") : Results.Json(state.Traffic(session, scope ?? "near"));
    }
});

app.MapGet("/api/ctrl/inbox", (HttpRequest req) =>
{
    lock (state)
    {
        var session = state.Auth(req);
        if (session is null) return Error(401, "会话无效");
        var items = state.Messages
            .Where(m => m.Sender == session || m.To == "*" || session.Seats.Any(s => s.Callsign.Equals(m.To, StringComparison.OrdinalIgnoreCase)))
            .Select(m => new { ts = m.Ts, from = m.From, to = m.To, text = m.Text, @out = m.Sender == session })
            .ToList();
        return Results.Json(new { items });
    }
});

app.MapPost("/api/ctrl/say", (SayBody body, HttpRequest req) =>
{
    lock (state)
    {
        var session = state.Auth(req);
        if (session is null) return Error(401, "会话无效");
        if (string.IsNullOrWhiteSpace(body.Text)) return Error(400, "消息内容不能为空");
        var to = string.IsNullOrWhiteSpace(body.To) ? "*" : body.To.Trim().ToUpperInvariant();
        state.Messages.Add(new Message(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), session.Seats[0].Callsign, to, body.Text.Trim(), session));
        return Results.Json(new { ok = true });
    }
});

app.MapPost("/api/ctrl/logout", (HttpRequest req) =>
{
    lock (state)
    {
        var session = state.Auth(req);
        if (session is null) return Error(401, "会话无效");
        state.Sessions.Remove(session.Token);
        foreach (var seat in session.Seats) state.Online.Remove(seat.Callsign);
        return Results.Json(new { ok = true });
    }
});

// The voice relay: a join answer with the channel, then every binary frame goes to the channel's other members.
app.Map("/voice", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    var token = context.Request.Query["token"].ToString();
    var callsign = context.Request.Query["callsign"].ToString();
    VoiceGrant? grant;
    lock (state) grant = state.VoiceGrants.TryGetValue(token, out var g) && g.Expires > DateTime.UtcNow && g.Callsign.Equals(callsign, StringComparison.OrdinalIgnoreCase) ? g : null;
    if (grant is null)
    {
        await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "语音 token 无效或已过期", CancellationToken.None);
        return;
    }
    var me = new Member(ws);
    await me.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { channel = grant.Channel })), WebSocketMessageType.Text);
    lock (state) state.Channels.Add((grant.Channel, me));
    try
    {
        var buffer = new byte[65536];
        using var frame = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) break;
            frame.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var data = frame.ToArray();
            frame.SetLength(0);
            if (result.MessageType != WebSocketMessageType.Binary) continue;
            List<Member> others;
            lock (state) others = state.Channels.Where(c => c.Channel == grant.Channel && c.Member != me).Select(c => c.Member).ToList();
            foreach (var other in others)
                try { await other.SendAsync(data, WebSocketMessageType.Binary); } catch (WebSocketException) { }
        }
    }
    catch (Exception) { } // a member that drops its connection just leaves the channel
    finally { lock (state) state.Channels.Remove((grant.Channel, me)); }
});

app.Run();

sealed class State(Seed seed)
{
    readonly DateTime _started = DateTime.UtcNow;
    public Dictionary<string, Session> Sessions { get; } = [];
    public Dictionary<string, Session> Online { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, VoiceGrant> VoiceGrants { get; } = [];
    public List<(string Channel, Member Member)> Channels { get; } = [];
    public List<Message> Messages { get; } = [];

    public static string Channel(SeatDef seat) => $"{seat.Airport}_{seat.Freq}";

    public SeatDef? Seat(string? callsign) => seed.Seats.FirstOrDefault(s => s.Callsign.Equals(callsign, StringComparison.OrdinalIgnoreCase));

    public AccountDef? Account(string? id, string? password) =>
        seed.Accounts.FirstOrDefault(a => a.ControllerId.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase) && a.Password == password);

    public Session? Auth(HttpRequest req) => Sessions.GetValueOrDefault(req.Headers["x-ctrl-token"].ToString());

    public object View(SeatDef seat) => new
    {
        callsign = seat.Callsign,
        airport = seat.Airport,
        online = Online.ContainsKey(seat.Callsign),
        onlineBy = Online.TryGetValue(seat.Callsign, out var s) ? s.Name : null,
    };

    public Session Open(AccountDef? account, List<SeatDef> seats)
    {
        var session = new Session(Guid.NewGuid().ToString("N"), account, seats);
        Sessions[session.Token] = session;
        foreach (var seat in seats) Online[seat.Callsign] = session;
        return session;
    }

    AirportDef Airport(string icao) => seed.Airports.First(a => a.Icao.Equals(icao, StringComparison.OrdinalIgnoreCase));

    /// <summary>Positions are reported every 5 s, advanced from the seed by ground speed and heading.</summary>
    public object Traffic(Session session, string scope)
    {
        var elapsedMs = (long)(DateTime.UtcNow - _started).TotalMilliseconds;
        var reportMs = elapsedMs / 5000 * 5000;
        var primary = session.Seats[0];
        var home = Airport(primary.Airport);
        var items = new List<object>();
        int inScope = 0, emergency = 0;
        foreach (var a in seed.Aircraft)
        {
            var metres = a.Gs * 1852 / 3600 * reportMs / 1000.0;
            var rad = a.Hdg * Math.PI / 180;
            var lat = a.Lat + metres * Math.Cos(rad) / 111320;
            var lon = a.Lon + metres * Math.Sin(rad) / (111320 * Math.Cos(a.Lat * Math.PI / 180));
            var dist = Distance(home.Lat, home.Lon, lat, lon);
            if (scope == "near" && dist > 600000) continue;
            var holder = session.Seats.FirstOrDefault(s =>
            {
                var ap = Airport(s.Airport);
                return Distance(ap.Lat, ap.Lon, lat, lon) <= s.Radius && (!s.GroundOnly || a.Gs < 50);
            });
            var emg = a.Squawk is "7500" or "7600" or "7700";
            if (holder is not null) inScope++;
            if (emg) emergency++;
            items.Add(new
            {
                callsign = a.Callsign, flightNo = a.FlightNo, lat, lon, alt = a.Alt, gs = a.Gs, hdg = a.Hdg, phase = a.Phase, dist,
                dep = a.Dep, dest = a.Dest, route = a.Route, typeCode = a.TypeCode, type = a.Type, model = a.Model, reg = a.Reg,
                flightType = a.FlightType, squawk = a.Squawk,
                transponder = a.Squawk + a.Squawk switch { "7500" => " 劫持", "7600" => " 通信失效", "7700" => " 紧急", _ => "" },
                emg, inScope = holder is not null,
                outReason = holder is not null ? null : $"距 {primary.Airport} {dist / 1000:0} km，不在 {string.Join(" / ", session.Seats.Select(s => s.Callsign))} 范围内",
                scopeSeat = holder?.Callsign,
                age = elapsedMs - reportMs,
                planAt = new DateTimeOffset(_started).AddMinutes(a.PlanMinutes).ToUnixTimeMilliseconds(),
            });
        }
        return new
        {
            count = items.Count, inScope, emergency,
            airport = new { icao = home.Icao, name = home.Name, lat = home.Lat, lon = home.Lon },
            scope = new { code = primary.Callsign, label = primary.Label, lat = home.Lat, lon = home.Lon, radius = primary.Radius, groundOnly = primary.GroundOnly },
            items,
        };
    }

    static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        double Rad(double d) => d * Math.PI / 180;
        var h = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 2 * 6371000 * Math.Asin(Math.Sqrt(h));
    }
}

sealed record Session(string Token, AccountDef? Account, List<SeatDef> Seats)
{
    public string Name => Account is null ? Seats[0].Callsign : $"{Account.Name} ({Account.ControllerId})";
}

sealed record VoiceGrant(string Callsign, string Channel, DateTime Expires);
sealed record Message(long Ts, string From, string To, string Text, Session Sender);

/// <summary>A relay member; a WebSocket takes one send at a time.</summary>
sealed class Member(WebSocket ws)
{
    readonly SemaphoreSlim _gate = new(1, 1);

    public async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        await _gate.WaitAsync();
        try { await ws.SendAsync(data, type, true, CancellationToken.None); }
        finally { _gate.Release(); }
    }
}

sealed record Credentials(string? Callsign, string? Password);
sealed record AccountBody(string? ControllerId, string? Password, List<string>? Seats);
sealed record SayBody(string? To, string? Text);
sealed record Seed(List<AccountDef> Accounts, List<SeatDef> Seats, List<AirportDef> Airports, List<AircraftDef> Aircraft, int VoiceTokenSeconds = 600);
sealed record AccountDef(string ControllerId, string Password, string Name, List<string> Seats);
sealed record SeatDef(string Callsign, string Password, string Airport, string Label, string? Freq, double Radius, bool GroundOnly);
sealed record AirportDef(string Icao, string Name, double Lat, double Lon);
sealed record AircraftDef(
    string Callsign, string? FlightNo, double Lat, double Lon, double Alt, double Gs, double Hdg, string Phase,
    string? Dep, string? Dest, string? Route, string? TypeCode, string? Type, string? Model, string? Reg,
    string? FlightType, string? Squawk, double PlanMinutes);
