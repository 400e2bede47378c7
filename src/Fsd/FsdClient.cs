/*
 * Implements a TCP client for a colon-delimited, CRLF-terminated line protocol. The outgoing
 * methods format login, position, flight-plan and text lines and write them through Send.
 * ConnectAsync starts a background reader that cuts incoming bytes into lines, and Dispatch turns
 * each line into one of the events. ConnectAsync must run before sending; until then Send drops
 * lines silently. Received flight plans cache each callsign's aircraft type in _acType, position
 * lines read that cache, and removal lines clear it. Events fire on a thread-pool thread, not the
 * caller's.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace QuavaZo.Fsd;

/// <summary>
/// Minimal async V3 FSD client (TCP, CRLF lines).
/// </summary>
public sealed class FsdClient : IDisposable
{
    /// <summary>
    /// Sent as the protocol revision field of both login lines.
    /// </summary>
    public const int ProtoRevision = 9;
    public const int DefaultPort = 6809;

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// Created by ConnectAsync and cancelled by Logout to stop the reader loop.
    /// </summary>
    private CancellationTokenSource? _cts;

    public event Action<string, string, string>? TextReceived; // from, to, message
    public event Action<AtcInfo>? AtcUpdated;
    public event Action<PilotInfo>? PilotUpdated;
    public event Action<string>? ClientRemoved;
    public event Action<string>? ServerMessage;
    public event Action<string, string>? ErrorReceived;
    public event Action<string>? RawLine;
    public event Action? Disconnected;

    public string? Callsign { get; private set; }
    public bool IsConnected => _tcp?.Connected == true;

    public async Task ConnectAsync(string host, int port = DefaultPort)
    {
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(host, port).ConfigureAwait(false);
        _stream = _tcp.GetStream();
        _cts = new CancellationTokenSource();
        // Fire-and-forget: ReaderLoop catches its own exceptions, so a dropped connection only
        // shows up as the Disconnected event.
        _ = Task.Run(() => ReaderLoop(_cts.Token));
    }

    private void Send(string line)
    {
        if (_stream is null) return;
        // Send appends the CRLF terminator itself, so callers pass bare lines.
        byte[] b = Encoding.UTF8.GetBytes(line + "\r\n");
        // The lock keeps two concurrent senders from interleaving the bytes of their lines; the
        // write itself is synchronous.
        lock (_stream) _stream.Write(b, 0, b.Length);
    }

    // #AP<cs>:SERVER:<cid>:<pass>:<rating>:<protoRev>:<simType>:<realname>
    public void LoginPilot(string callsign, string cid, string password, string realName,
                           int rating = 1, int simType = 1)
    {
        Callsign = callsign;
        // Values are joined with ':' and not escaped, so each value must not contain a colon or
        // the server sees shifted fields.
        Send($"#AP{callsign}:SERVER:{cid}:{password}:{rating}:{ProtoRevision}:{simType}:{realName}");
    }

    // Observer ATC login (for frequency presence).
    // #AA<cs>:SERVER:<realname>:<cid>:<pass>:<rating>:<protoRev>
    public void LoginObserver(string callsign, string cid, string password, string realName)
    {
        Callsign = callsign;
        // Unlike the pilot login, the rating here is always sent as 1.
        Send($"#AA{callsign}:SERVER:{realName}:{cid}:{password}:1:{ProtoRevision}");
    }

    /// <summary>Attach to a frequency (presence + hears same-freq traffic).</summary>
    public void SendAtcPosition(double lat, double lon, int fsdFreq = 99998, int rangeNm = 0)
    {
        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps '.' as the decimal separator, because a locale comma would be
        // ambiguous inside the line.
        Send($"%{Callsign}:{fsdFreq}:0:{rangeNm}:1:{lat.ToString("F5", inv)}:{lon.ToString("F5", inv)}:0");
    }

    public void Logout()
    {
        // The #DP line goes out only if a login set Callsign, and it is written before the stream
        // is torn down.
        if (Callsign != null) Send($"#DP{Callsign}:{Callsign}");
        _cts?.Cancel();
        // Close errors are ignored so Logout can run repeatedly; nulling the fields makes
        // IsConnected false and Send a no-op, and the pending read then fails and raises
        // Disconnected.
        try { _stream?.Dispose(); _tcp?.Close(); } catch { }
        _tcp = null; _stream = null;
    }

    // @N pilot position: @N:cs:xpdr:1:lat:lon:alt:gs:PBH:deltaSecTimes10
    public void SendPosition(double lat, double lon, int altFt, int groundSpeed,
                             double heading = 0, double pitch = 0, double bank = 0,
                             int transponder = 1200, char mode = 'N')
    {
        long pbh = EncodePbh(pitch, bank, heading);
        var inv = CultureInfo.InvariantCulture;
        // The first field is the mode char ('N' by default), and the fourth and last fields are
        // always 1 and 0.
        Send($"@{mode}:{Callsign}:{transponder}:1:{lat.ToString("F6", inv)}:{lon.ToString("F6", inv)}:{altFt}:{groundSpeed}:{pbh}:0");
    }

    /// <summary>Send the pilot's flight plan: $FP cs:SERVER:rules:type:tas:dep:depTime:actDep:alt:dest:ehr:emin:fhr:fmin:alt2:remarks:route</summary>
    public void SendFlightPlan(FlightPlan f)
    {
        // The actual departure time is always sent as 0; every other field is interpolated as-is.
        Send($"$FP{Callsign}:SERVER:{f.Rules}:{f.Aircraft}:{f.Tas}:{f.Dep}:{f.DepTime}:0:{f.CruiseAlt}:{f.Dest}:{f.EnrHrs}:{f.EnrMin}:{f.FuelHrs}:{f.FuelMin}:{f.Alternate}:{f.Remarks}:{f.Route}");
    }

    /// <summary>Minimal FP (backwards-compatible overload).</summary>
    public void SendFlightPlan(string aircraft, string dep, string dest, string cruiseAlt) =>
        SendFlightPlan(new FlightPlan { Aircraft = aircraft, Dep = dep, Dest = dest, CruiseAlt = cruiseAlt });

    /// <summary>Text to a frequency: #TM<cs>:@<12345>:<msg>  (frequency → @XXXYYY)</summary>
    public void SendTextFreq(string mhz, string message) =>
        Send($"#TM{Callsign}:@{FreqToFsd(mhz)}:{message}");

    /// <summary>Private text message to one callsign.</summary>
    public void SendTextPrivate(string toCallsign, string message) =>
        Send($"#TM{Callsign}:{toCallsign}:{message}");

    /// <summary>Request a METAR for an ICAO code.</summary>
    public void RequestMetar(string icao) => Send($"#WX{Callsign}:SERVER:{icao}");

    /// <summary>Encode pbh: pitch/bank/heading in 10-bit units of 360 deg.
    /// bits 31..22 pitch, 21..12 bank, 11..2 heading, 1..0 on-ground.</summary>
    public static long EncodePbh(double pitch, double bank, double heading)
    {
        // Each angle becomes a fraction of 1024 and is masked to 10 bits. For example, pitch -10
        // gives -28.44, truncated to -28, and masking turns that into 996 (two's complement).
        long p = ((long)(pitch / 360.0 * 1024.0)) & 0x3FF;
        long b = ((long)(bank / 360.0 * 1024.0)) & 0x3FF;
        long h = ((long)(heading / 360.0 * 1024.0)) & 0x3FF;
        // Bits 1..0 stay zero, so the on-ground flag is never set. Heading 90 with zero pitch and
        // bank gives 256 << 2 = 1024.
        return (p << 22) | (b << 12) | (h << 2);
    }

    /// <summary>Convert "124.200" style MHz to FSD frequency int (mult of 5 kHz, offset).</summary>
    public static int FreqToFsd(string mhz)
    {
        double f = double.Parse(mhz, CultureInfo.InvariantCulture);
        // For "124.200": 124200 - 100000 = 24200. Rounding absorbs binary errors such as
        // 124199.999; double.Parse throws on text it cannot read.
        return (int)Math.Round(f * 1000) - 100000;
    }

    private async Task ReaderLoop(CancellationToken ct)
    {
        var buf = new StringBuilder();
        var chunk = new byte[8192];
        var utf8 = Encoding.UTF8.GetDecoder();
        // The buffer is sized for the most chars one full chunk can decode to, so GetChars cannot
        // overrun it.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(chunk.Length)];
        try
        {
            while (!ct.IsCancellationRequested && _stream != null)
            {
                int n = await _stream.ReadAsync(chunk, 0, chunk.Length, ct).ConfigureAwait(false);
                // A zero-byte read means the remote side closed the connection.
                if (n <= 0) break;
                // One decoder keeps its state between reads, so a multi-byte UTF-8 character that
                // is split across two reads comes out whole.
                buf.Append(chars, 0, utf8.GetChars(chunk, 0, n, chars, 0));
                int idx;
                // Every complete line is taken out; a trailing partial line stays in buf until
                // later bytes finish it.
                while ((idx = IndexOf(buf, '\n')) >= 0)
                {
                    string line = buf.ToString(0, idx).TrimEnd('\r');
                    buf.Remove(0, idx + 1);
                    if (line.Length > 0) Dispatch(line);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        // Raised once per reader loop, whether the server closed, Logout cancelled, or an error
        // ended the loop.
        Disconnected?.Invoke();
    }

    private static int IndexOf(StringBuilder sb, char c)
    {
        // Linear scan, because StringBuilder has no IndexOf; each call starts again from the
        // front.
        for (int i = 0; i < sb.Length; i++) if (sb[i] == c) return i;
        return -1;
    }

    private void Dispatch(string line)
    {
        // RawLine sees every line before parsing, including lines no branch recognises.
        RawLine?.Invoke(line);
        try
        {
            // The "#TMserver" test must come before the general "#TM" branch, or server broadcasts
            // would be routed to TextReceived.
            if (line.StartsWith("#TMserver") || line.StartsWith("$DI"))
            {
                // LastField(line, 2) returns everything after the second colon, keeping later
                // colons: "#TMserver:X:Hi: there" gives "Hi: there".
                ServerMessage?.Invoke(LastField(line, 2));
            }
            else if (line.StartsWith("#TM"))
            {
                // #TM<from>:<to>:<msg>
                var p = line.Substring(3).Split(new[] { ':' }, 3);
                // Splitting into at most 3 parts keeps colons inside the message; a line with
                // fewer than 3 parts raises nothing.
                if (p.Length == 3) TextReceived?.Invoke(p[0], p[1], p[2]);
            }
            else if (line.StartsWith("#AA"))
            {
                // #AA<cs>:SERVER:<realname>:<cid>:...
                var p = line.Substring(3).Split(':');
                AtcUpdated?.Invoke(new AtcInfo { Callsign = Get(p, 0), RealName = Get(p, 2) });
            }
            else if (line.StartsWith("#AP"))
            {
                // #AP<cs>:SERVER:<rating>:<protocol>:<simtype>:<realname>:<?>:0:200:<type>
                var p = line.Substring(3).Split(':');
                PilotUpdated?.Invoke(new PilotInfo { Callsign = Get(p, 0), RealName = Get(p, 7) });
            }
            else if (line.StartsWith("$FP"))
            {
                // $FP<cs>:SERVER:<rules>:<type>:<tas>:<dep>:...:<dest>...
                var p = line.Substring(3).Split(':');
                string cs = Get(p, 0);
                string type = IcaoType(Get(p, 3));
                // A type is stored only when both callsign and type are non-empty, and a later
                // plan overwrites it.
                if (cs.Length > 0 && type.Length > 0) _acType[cs] = type;
            }
            else if (line.StartsWith("@"))
            {
                // @N:<cs>:<xpdr>:<mode>:<lat>:<lon>:<alt>:<gs>:<PBH>:<delta>
                var p = line.Substring(1).Split(':');
                // Index 1, because p[0] is the mode letter that follows '@'.
                string cs = Get(p, 1);
                PilotUpdated?.Invoke(new PilotInfo
                {
                    Callsign = cs,
                    Transponder = Get(p, 2),
                    Lat = ParseD(Get(p, 4)),
                    Lon = ParseD(Get(p, 5)),
                    AltitudeFt = ParseI(Get(p, 6)),
                    GroundSpeed = ParseI(Get(p, 7)),
                    Heading = HeadingFromPbh(Get(p, 8)),
                    AircraftType = _acType.TryGetValue(cs, out var at) ? at : ""
                });
            }
            else if (line.StartsWith("%"))
            {
                // %<cs>:<freq>:<facility>:<vis>:<rating>:<lat>:<lon>:<alt>
                var p = line.Substring(1).Split(':');
                // The facility field is not read; AtcInfo.Facility is derived from the callsign
                // instead.
                AtcUpdated?.Invoke(new AtcInfo
                {
                    Callsign = Get(p, 0),
                    Frequency = Get(p, 1),
                    Lat = ParseD(Get(p, 5)),
                    Lon = ParseD(Get(p, 6))
                });
            }
            else if (line.StartsWith("#DP") || line.StartsWith("#DA"))
            {
                string cs = line.Substring(3).Split(':')[0];
                // Dropping the cached type keeps a callsign that reconnects from inheriting the
                // old aircraft type.
                _acType.Remove(cs);
                ClientRemoved?.Invoke(cs);
            }
            else if (line.StartsWith("$ER"))
            {
                // $ER<from>:<to>:<code>:<param>:<text>
                var p = line.Substring(3).Split(':');
                // The text is whatever follows the fourth colon, colons included.
                ErrorReceived?.Invoke(Get(p, 2), LastField(line, 4));
            }
        }
        catch { /* tolerate malformed lines */ }
    }

    /// <summary>
    /// Missing fields become "", so short lines parse to defaults instead of throwing.
    /// </summary>
    private static string Get(string[] a, int i) => i < a.Length ? a[i] : "";

    private static string LastField(string s, int max)
    {
        var p = s.Split(new[] { ':' }, max + 1);
        // With no colon at all, the single part is the whole line.
        return p[^1];
    }
    /// <summary>
    /// Unreadable numbers become 0, so a bad field shows up as 0 and not as an error.
    /// </summary>
    private static double ParseD(string s) => double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static int ParseI(string s) => int.TryParse(s, out var v) ? v : 0;
    private static double HeadingFromPbh(string s)
    {
        // PBH bits: pitch 31-22, bank 21-12, heading 11-2 (V3)
        if (!uint.TryParse(s, out var pbh)) return 0;
        // Reverses the heading part of EncodePbh: 1024 >> 2 = 256, which maps to 90.0; the
        // resolution is 360/1024 ≈ 0.35 degrees.
        return ((pbh >> 2) & 0x3FF) / 1024.0 * 360.0;
    }

    /// <summary>
    /// Keyed by callsign; written and read only by Dispatch on the reader thread.
    /// </summary>
    private readonly Dictionary<string, string> _acType = new();

    /// <summary>SimBrief sends "B77W/L". FSD $FP wants a pure ICAO type (B77W/EQW).
    /// Take the segment that looks like an ICAO type designator (3-4 letters/numbers).</summary>
    private static string IcaoType(string s)
    {
        // The first segment of length 3–4 wins: "B77W/L" gives "B77W", and "H/B744/L" skips "H"
        // and gives "B744".
        foreach (var seg in s.Split('/'))
        {
            int n = seg.Length;
            if (n >= 3 && n <= 4) return seg.ToUpperInvariant();
        }
        // With no such segment, the first segment is used: "A20N1/L" gives "A20N1".
        return s.Split('/')[0].ToUpperInvariant();
    }

    /// <summary>
    /// Disposing is a full Logout, including the #DP line if a login set Callsign.
    /// </summary>
    public void Dispose() => Logout();
}

/// <summary>
/// Each event carries only the fields its line holds: #AA fills callsign and real name, % fills
/// callsign, frequency and position.
/// </summary>
public sealed class AtcInfo
{
    public string Callsign = "";
    public string RealName = "";
    public string Frequency = "";
    public double Lat, Lon;
    /// <summary>
    /// The facility is chosen by a case-sensitive suffix: "EDDF_TWR" gives "TWR" and "EDDF_twr"
    /// gives "ATC".
    /// </summary>
    public string Facility => Callsign.EndsWith("_CTR") || Callsign.EndsWith("_FSS") ? "CTR"
        : Callsign.EndsWith("_APP") || Callsign.EndsWith("_DEP") ? "APP"
        : Callsign.EndsWith("_TWR") ? "TWR"
        : Callsign.EndsWith("_GND") ? "GND" : "ATC";
}

/// <summary>
/// #AP lines fill only callsign and real name; @ lines fill the position fields and the cached
/// aircraft type.
/// </summary>
public sealed class PilotInfo
{
    public string Callsign = "";
    public string RealName = "";
    public string Transponder = "";
    public string AircraftType = "";
    public double Lat, Lon;
    public int AltitudeFt, GroundSpeed;
    public double Heading;
}
