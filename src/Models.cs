/*
 * Data shapes that AtcApi results are read into, plus the session handed from login to the console
 * and an exception that carries an HTTP status. Most responses derive from ErrorResponse, so a
 * refusal's text lands in Error beside the normal fields. Those fields keep their defaults (empty
 * strings, empty lists) when absent. Nullable numbers and strings mark values that may be left
 * out.
 */
namespace JalreLor;

/// <summary>席位：呼号、机场与在线状态。</summary>
public sealed class AtcSeat
{
    public string Callsign { get; set; } = "";
    public string Airport { get; set; } = "";
    public bool Online { get; set; }
    /// <summary>
    /// Who holds the seat when Online. Display falls back to a generic holder when this is blank,
    /// so ZSPD_TWR at ZSPD, online with no holder, reads "ZSPD_TWR · ZSPD · 在线：其他管制", and offline
    /// reads just "ZSPD_TWR · ZSPD".
    /// </summary>
    public string? OnlineBy { get; set; }

    /// <summary>席位列表的行文字。</summary>
    public string Display => $"{Callsign} · {Airport}" + (Online ? $" · 在线：{(string.IsNullOrWhiteSpace(OnlineBy) ? "其他管制" : OnlineBy)}" : "");
}

/// <summary>
/// Where to join voice. AtcVoiceClient keeps any query already in Url when it adds the token and
/// callsign, and uses Channel only when the relay's join answer names none.
/// </summary>
public sealed class VoiceInfo
{
    public string Url { get; set; } = "";
    public string Freq { get; set; } = "";
    public string Channel { get; set; } = "";
}

/// <summary>登录成功后交给 AtcForm 的会话。</summary>
public sealed class LoginSession
{
    public string Token { get; set; } = "";
    public AtcSeat Seat { get; set; } = new();
    public List<AtcSeat> Seats { get; set; } = [];
    /// <summary>
    /// Null when the login gives no voice details, so a session can run without voice.
    /// </summary>
    public VoiceInfo? Voice { get; set; }
    public string Account { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>
/// Not sealed so that the response types can inherit Error; a set Error means the request was
/// refused even though the remaining fields are present.
/// </summary>
public class ErrorResponse
{
    public string? Error { get; set; }
}

public sealed class AtcSeatsResponse
{
    public List<AtcSeat> Seats { get; set; } = [];
}

public sealed class LoginResponse : ErrorResponse
{
    public string Token { get; set; } = "";
}

public sealed class AccountSeatsResponse : ErrorResponse
{
    public bool Ok { get; set; }
    public string ControllerId { get; set; } = "";
    public string Name { get; set; } = "";
    public List<AtcSeat> Seats { get; set; } = [];
}

public sealed class AccountLoginResponse : ErrorResponse
{
    public string Token { get; set; } = "";
    /// <summary>
    /// Nullable, unlike LoginSession.Seat, so a response without a seat is visible as null rather
    /// than as an empty seat.
    /// </summary>
    public AtcSeat? Seat { get; set; }
    public List<AtcSeat> Seats { get; set; } = [];
    public VoiceInfo? Voice { get; set; }
    public string ControllerId { get; set; } = "";
    public string AccountName { get; set; } = "";
}

public sealed class VoiceTokenResponse : ErrorResponse
{
    public string Token { get; set; } = "";
    public int ExpiresIn { get; set; }
}

public sealed class AttachResponse : ErrorResponse
{
    public bool Ok { get; set; }
    public List<AtcSeat> Seats { get; set; } = [];
}

/// <summary>
/// Count, InScope and Emergency are totals over Items, which the console's status line shows as
/// "航班：7 · 范围内 6 · 紧急 1" in the form tests.
/// </summary>
public sealed class TrafficResponse
{
    public int Count { get; set; }
    public int InScope { get; set; }
    public int Emergency { get; set; }
    public RadarAirport? Airport { get; set; }
    public RadarScope? Scope { get; set; }
    public List<TrafficItem> Items { get; set; } = [];
}

/// <summary>一架航空器；距离为米，数据龄为毫秒，计划时间为 Unix 毫秒。</summary>
public sealed class TrafficItem
{
    public string Callsign { get; set; } = "";
    public string? FlightNo { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public double? Alt { get; set; }
    public double? Gs { get; set; }
    public double? Hdg { get; set; }
    public string Phase { get; set; } = "";
    public double? Dist { get; set; }
    public string? Dep { get; set; }
    public string? Dest { get; set; }
    public string? Route { get; set; }
    public string? TypeCode { get; set; }
    public string? Type { get; set; }
    public string? Model { get; set; }
    public string? Reg { get; set; }
    public string? FlightType { get; set; }
    public string? Squawk { get; set; }
    public string? Transponder { get; set; }
    public bool Emg { get; set; }
    public bool InScope { get; set; }
    public string? OutReason { get; set; }
    public string? ScopeSeat { get; set; }
    public long? Age { get; set; }
    public long? PlanAt { get; set; }
}

public sealed class RadarAirport
{
    public string? Icao { get; set; }
    public string? Name { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
}

/// <summary>席位管制范围；半径为米。</summary>
public sealed class RadarScope
{
    public string? Code { get; set; }
    public string? Label { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public double? Radius { get; set; }
    /// <summary>
    /// Narrows the scope to aircraft on the ground; Radius is still the outer limit.
    /// </summary>
    public bool GroundOnly { get; set; }
}

public sealed class InboxResponse
{
    public List<InboxItem> Items { get; set; } = [];
}

public sealed class InboxItem
{
    public long Ts { get; set; }
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Out { get; set; }
}

/// <summary>
/// Keeps the HTTP status beside the server's message, so callers can tell a rejected session (401)
/// from a refused request such as a blank message (400).
/// </summary>
public sealed class AtcApiException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
