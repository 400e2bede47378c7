/*
 * Talks to X-Plane over its UDP dataref protocol: it subscribes to fixed datarefs with RREF
 * packets, caches each reply, and writes datarefs with DREF packets. TryConnect binds a local
 * port, starts ReceiveLoop, sends the subscriptions, and waits up to 1.5 s for a first reply
 * before starting a 200 ms Emit timer. ReceiveLoop passes each value to Store, which keeps the
 * latest one per subscription id in fields. Emit reads those fields, converts units, raises the
 * position event each tick, and raises the transponder and COM events on change. Traffic is drawn
 * in the multiplayer plane slots, one slot per callsign.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuavaZo.Sim;

/// <summary>
/// Мост к X-Plane по стандартному UDP-протоколу (RREF). Никаких плагинов:
/// X-Plane нативно умеет "Send data on UDP port(s)" (Settings → Network).
///
/// Требования: в X-Plane включён приём UDP на том же хосте, что и QuavaZo.
///
/// Формат RREF (порт 49000): "RREF\0" + int32 freq + int32 index + char[400]
/// имя датарефа (null-padded). Ответы: "RREF," + {int index, float value}×N.
/// Запись: "DREF\0" + float value + char[500] имя датарефа.
/// </summary>
public sealed class XPlaneBridge : ISimBridge
{
    /// <summary>
    /// Requests go to this port; replies come back to the local port chosen in TryConnect.
    /// </summary>
    private const int XPlanePort = 49000;

    private readonly IPEndPoint _xp;
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private System.Threading.Timer? _emit;
    private char _lastXpdr = '\0';

    // Подписки: allocation id → датареф. Числа — и идентификаторы, и порядок
    // полей ответа X-Plane для одного RREF-запроса.
    private static readonly (int id, string dref)[] Subs =
    {
        (I_LAT,     "sim/flightmodel/position/latitude"),
        (I_LON,     "sim/flightmodel/position/longitude"),
        (I_ELEV,    "sim/flightmodel/position/elevation"),
        (I_GS,      "sim/flightmodel/position/groundspeed"),
        (I_HDG,     "sim/flightmodel/position/psi"),
        (I_PITCH,   "sim/flightmodel/position/theta"),
        (I_BANK,    "sim/flightmodel/position/phi"),
        (I_ONGND,   "sim/flightmodel/failures/onground_any"),
        (I_XPDR,    "sim/cockpit/radios/transponder_mode"),
        (I_COM1,    "sim/cockpit2/radios/actuators/com1_frequency_hz_833"),
        (I_COM2,    "sim/cockpit2/radios/actuators/com2_frequency_hz_833"),
        (I_COMSEL,  "sim/cockpit2/radios/actuators/audio_com_selection"),
        (I_SEL1,    "sim/cockpit2/radios/actuators/audio_selection_com1"),
        (I_SEL2,    "sim/cockpit2/radios/actuators/audio_selection_com2"),
    };
    /// <summary>
    /// The ids in Subs. Store dispatches on the index X-Plane echoes back.
    /// </summary>
    private const int I_LAT = 1, I_LON = 2, I_ELEV = 3, I_GS = 4, I_HDG = 5,
                      I_PITCH = 6, I_BANK = 7, I_ONGND = 8, I_XPDR = 9,
                      I_COM1 = 10, I_COM2 = 11, I_COMSEL = 12, I_SEL1 = 13, I_SEL2 = 14;

    // Последние значения (обновляются фоновым приёмником).
    private double _lat, _lon, _elevM, _gsMs, _hdg, _pitch, _bank;
    private bool _onGround;
    private int _xpdrMode;      // режим транспондера X-Plane
    /// <summary>
    /// Defaults before any reply: _comSel 6 reads as COM1 active, _sel1 1 as COM1 receiving and
    /// _sel2 0 as COM2 off.
    /// </summary>
    private int _com1Khz, _com2Khz, _comSel = 6, _sel1 = 1, _sel2;
    private ComRadios? _lastCom;
    /// <summary>
    /// Written by the receive task and polled by TryConnect's wait loop on another thread.
    /// </summary>
    private volatile bool _gotData;

    public event Action<OwnPosition>? PositionUpdated;
    public event Action<string>? StatusChanged;
    public event Action<char>? TransponderChanged;
    public event Action<ComRadios>? ComChanged;
    public bool Connected { get; private set; }

    public XPlaneBridge(string host = "127.0.0.1")
    {
        // Only an IP literal parses; anything else, such as a host name, falls back to loopback.
        if (!IPAddress.TryParse(host, out var ip)) ip = IPAddress.Loopback;
        _xp = new IPEndPoint(ip, XPlanePort);
    }

    public bool TryConnect()
    {
        Cleanup();
        _gotData = false;
        try
        {
            _udp = new UdpClient(0);                 // 0 = случайный порт, ответы X-Plane придут на него
            _cts = new CancellationTokenSource();
            // Runs on the thread pool until _cts is cancelled or the socket fails.
            _ = Task.Run(() => ReceiveLoop(_cts.Token));

            // Подписки с частотой 5 Гц (передача раз в 200 мс — Timer-плановая цель).
            foreach (var (id, dref) in Subs)
                _udp.Send(Rref(freq: 5, id, dref), 413, _xp);

            // Молчишь 1.5 с — либо X-Plane не запущен, либо приём UDP выключен.
            for (int i = 0; i < 30 && !_gotData; i++) Thread.Sleep(50);
            // The wait above blocks the caller for up to 30 × 50 ms = 1.5 s, and a reply to any
            // subscription counts as contact.
            if (_gotData)
            {
                Connected = true;
                StatusChanged?.Invoke("X-Plane: подключено (UDP датарефы)");
                // Emit then runs every 200 ms, matching the 5 Hz subscription.
                _emit = new System.Threading.Timer(_ => Emit(), null, 0, 200);
                return true;
            }

            StatusChanged?.Invoke($"X-Plane не найден ({_xp.Address}:{XPlanePort} молчит). " +
                                  "Включите приём UDP в Network settings X-Plane.");
            Cleanup();
            return false;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"X-Plane недоступен: {ex.Message}");
            Cleanup();
            return false;
        }
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            // Any failure ends the loop, including cancellation or the socket closed by Cleanup.
            try { r = await _udp!.ReceiveAsync(ct); }
            catch { break; }

            var p = r.Buffer;
            // A packet needs the 5-byte header and at least one 8-byte record (5 + 8 = 13); any
            // other packet is skipped.
            if (p.Length < 13 || p[0] != 'R' || p[1] != 'R' || p[2] != 'E' || p[3] != 'F')
                continue;
            // Each record is an int32 id and a float32 value. A 21-byte packet gives (21 − 5) / 8
            // = 2 records, and a partial record at the end is ignored.
            int n = (p.Length - 5) / 8;
            for (int i = 0; i < n; i++)
            {
                int off = 5 + i * 8;
                Store(BitConverter.ToInt32(p, off), BitConverter.ToSingle(p, off + 4));
            }
            _gotData = true;
        }
    }

    /// <summary>
    /// Ids not in Subs are ignored. Integer datarefs arrive as floats and are rounded, and
    /// on-ground counts from 0.5 up.
    /// </summary>
    private void Store(int idx, float v)
    {
        switch (idx)
        {
            case I_LAT:    _lat = v; break;
            case I_LON:    _lon = v; break;
            case I_ELEV:   _elevM = v; break;
            case I_GS:     _gsMs = v; break;
            case I_HDG:    _hdg = v; break;
            case I_PITCH:  _pitch = v; break;
            case I_BANK:   _bank = v; break;
            case I_ONGND:  _onGround = v >= 0.5f; break;
            case I_XPDR:   _xpdrMode = (int)Math.Round(v); break;
            case I_COM1:   _com1Khz = (int)Math.Round(v); break;
            case I_COM2:   _com2Khz = (int)Math.Round(v); break;
            case I_COMSEL: _comSel = (int)Math.Round(v); break;
            case I_SEL1:   _sel1 = (int)Math.Round(v); break;
            case I_SEL2:   _sel2 = (int)Math.Round(v); break;
        }
    }

    /// <summary>
    /// The COM values are taken as kHz: 118275 → "118.275". 0 or less shows a dash.
    /// </summary>
    private static string Mhz(int khz) =>
        khz > 0 ? $"{khz / 1000}.{khz % 1000:000}" : "—";

    private void Emit()
    {
        // Metres and m/s are converted and truncated: 1000 m × 3.28084 → 3280 ft, and 100 m/s ×
        // 1.94384 → 194 kt.
        PositionUpdated?.Invoke(new OwnPosition(
            _lat, _lon, (int)(_elevM * 3.28084), (int)(_gsMs * 1.94384),
            _hdg, _pitch, _bank, _onGround));

        // X-Plane режимы транспондера: 0 OFF, 1 STBY, 2 ON, 3 ALT.
        var x = _xpdrMode >= 2 ? 'N' : 'S';
        if (x != _lastXpdr) { _lastXpdr = x; TransponderChanged?.Invoke(x); }

        // Selection 7 means COM2 transmits and any other value COM1; any non-zero receive
        // selection counts as on.
        var cm = new ComRadios(Mhz(_com1Khz), Mhz(_com2Khz),
            Active: _comSel == 7 ? 2 : 1, Rx1: _sel1 != 0, Rx2: _sel2 != 0);
        if (cm != _lastCom) { _lastCom = cm; ComChanged?.Invoke(cm); }
    }

    /// <summary>
    /// Writes the same 6/7 values that Emit reads back.
    /// </summary>
    public void SetActiveCom(int index) =>
        SetDref("sim/cockpit2/radios/actuators/audio_com_selection",
            index == 2 ? 7f : 6f);

    public void SetComRx(int index, bool enabled) =>
        SetDref(index == 2 ? "sim/cockpit2/radios/actuators/audio_selection_com2"
                           : "sim/cockpit2/radios/actuators/audio_selection_com1",
                enabled ? 1f : 0f);

    public void SetTransponder(char mode)
    {
        if (_udp is null) return;
        // 'S' writes mode 1 (STBY); anything else writes mode 2 (ON).
        SetDref("sim/cockpit/radios/transponder_mode", mode == 'S' ? 1f : 2f);
        if (mode == 'Y')
            SetDref("sim/cockpit/radios/transponder_id", 1f);
        // Set here so that the next Emit does not report the mode just written as a change.
        _lastXpdr = mode == 'S' ? 'S' : 'N';
    }

    private void SetDref(string dref, float value)
    {
        // Send errors are dropped, and nothing confirms that X-Plane applied the value.
        try { _udp?.Send(Dref(value, dref), 509, _xp); } catch { }
    }

    // ---- трафик (позиционные AI-самолёты) ----------------------------------
    private const int MaxPlanes = 19;
    private readonly Dictionary<string, int> _slots = new();   // callsign → plane N
    /// <summary>
    /// Returns the lowest slot from 1 to 19 that no callsign holds, or 0 when all are taken; with
    /// slots 1 and 3 used it returns 2.
    /// </summary>
    private int NextFreeSlot()
    {
        var used = new HashSet<int>(_slots.Values);
        for (int i = 1; i <= MaxPlanes; i++) if (!used.Contains(i)) return i;
        return 0;   // все 19 слотов AI-самолётов заняты
    }

    /// <summary>Двигает AI-самолёт через датарефы
    /// sim/multiplayer/position/plane{N}_*.</summary>
    public void UpdateTraffic(TrafficState t)
    {
        if (_udp is null || string.IsNullOrEmpty(t.Callsign)) return;
        // A new callsign takes a slot on its first update; if none is free it is skipped and tried
        // again on its next update.
        if (!_slots.TryGetValue(t.Callsign, out var n))
        {
            n = NextFreeSlot();
            if (n == 0) return;
            _slots[t.Callsign] = n;
        }
        // Each field is sent as its own DREF packet, six per update.
        string pfx = $"sim/multiplayer/position/plane{n}_";
        SetDref(pfx + "lat", (float)t.Lat);
        SetDref(pfx + "lon", (float)t.Lon);
        // Feet to metres: 3280 ft → about 1000 m. Pitch and bank are always sent as 0.
        SetDref(pfx + "el",  (float)(t.AltitudeFt / 3.28084));
        SetDref(pfx + "psi", (float)t.Heading);
        SetDref(pfx + "the", 0f);
        SetDref(pfx + "phi", 0f);
    }

    /// <summary>
    /// Only frees the slot and sends nothing, so the plane keeps its last written values until the
    /// slot is reused.
    /// </summary>
    public void RemoveTraffic(string callsign) => _slots.Remove(callsign);

    private static byte[] Rref(int freq, int index, string dref)
    {
        // 413 bytes = 5 header + 4 freq + 4 index + 400 name; the zero-filled array supplies the
        // byte after "RREF" and the name padding.
        var b = new byte[413];
        Encoding.ASCII.GetBytes("RREF").CopyTo(b, 0);
        BitConverter.GetBytes(freq).CopyTo(b, 5);
        BitConverter.GetBytes(index).CopyTo(b, 9);
        Encoding.ASCII.GetBytes(dref).CopyTo(b, 13);   // остальное уже нули (null-padding)
        return b;
    }

    private static byte[] Dref(float value, string dref)
    {
        // 509 bytes = 5 header + 4 value + 500 zero-padded name, the same length SetDref sends.
        var b = new byte[509];
        Encoding.ASCII.GetBytes("DREF").CopyTo(b, 0);
        BitConverter.GetBytes(value).CopyTo(b, 5);
        Encoding.ASCII.GetBytes(dref).CopyTo(b, 9);
        return b;
    }

    private void Cleanup()
    {
        // Cancelling ends ReceiveLoop, and closing the socket ends a receive that is still
        // pending; each step tolerates nothing being open.
        try { _cts?.Cancel(); } catch { }
        _emit?.Dispose(); _emit = null;
        try { _udp?.Close(); } catch { }
        _udp = null;
        // _slots and the cached values are kept across reconnects.
        Connected = false;
    }

    public void Dispose() => Cleanup();
}
