/*
 * Connects to the flight simulator through SimConnect. It turns the user aircraft's variables into
 * position, transponder and COM events, and writes radio, transponder and AI traffic state back.
 * TryConnect registers the definitions, event mappings and handlers, then starts a 200 ms timer
 * whose Pump pulls queued messages and asks for the data again. Received data goes through Emit,
 * which raises PositionUpdated on each call and the transponder and COM events only on change. A
 * traffic aircraft is created the first time its callsign is seen, tied to its sim object id when
 * that id arrives, and moved from then on.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace QuavaZo.Sim;

/// <summary>
/// Мост к MSFS 2020: события позиции (~5 Гц) и запись трансмиттера с бортовой панели.
/// </summary>
public sealed class SimConnectBridge : ISimBridge
{
    /// <summary>
    /// Traffic requests reuse Req by casting _trSeq values, which start at 1000 so they never
    /// collide with Req.OwnData (0).
    /// </summary>
    private enum Def { OwnData, Xpdr, TrafficPos }
    private enum Req { OwnData }
    private enum Ev { Com1Tx, Com2Tx, Com1Rx, Com2Rx }
    private enum Grp : uint { Highest = 1 }

    private System.Threading.Timer? _poll;
    /// <summary>
    /// _trReq maps create requests still waiting for an object id to their callsign, and _trObj
    /// maps callsigns to known object ids. When the id arrives, the entry moves from the first map
    /// to the second.
    /// </summary>
    private Dictionary<uint, string> _trReq = new();
    private Dictionary<string, uint> _trObj = new();
    private uint _trSeq = 1000;
    /// <summary>
    /// '\0' matches no real reading, so the first Emit reports the transponder unless
    /// SetTransponder ran before it.
    /// </summary>
    private char _lastXpdr = '\0';
    private const int WM_USER_SIMCONNECT = 0x0402;
    private ComRadios? _lastCom;

    private SimConnect? _sim;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct OwnData
    {
        /// <summary>
        /// Fields are filled in declaration order from the variables registered for Def.OwnData.
        /// Each field must keep the position of its RegisterVar call: comTx1 gets COM TRANSMIT:1,
        /// and the bool variables arrive as 0.0 or 1.0.
        /// </summary>
        public double lat, lon, altFt, gs, hdg, pitch, bank, onGround;
        // Блок бортового радио: счётные, чтение раз в 200 мс не грузит.
        public double xpdrState, com1, com2, comTx1, com1Rx, com2Rx;
    }

    public event Action<OwnPosition>? PositionUpdated;
    public event Action<string>? StatusChanged;
    public event Action<char>? TransponderChanged;
    public event Action<ComRadios>? ComChanged;
    public bool Connected { get; private set; }

    public bool TryConnect()
    {
        Dispose();   // a new connection replaces the old one and its timer
        try
        {
            // With a zero window handle nothing is posted to a window, so data is delivered only
            // when Pump calls ReceiveMessage.
            _sim = new SimConnect("QuavaZo", IntPtr.Zero, WM_USER_SIMCONNECT, null, 0);

            // Every variable is fetched as FLOAT64 so that it fills one double of OwnData.
            void RegisterVar(string name, string unit) =>
                _sim.AddToDataDefinition(Def.OwnData, name, unit,
                    SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

            RegisterVar("PLANE LATITUDE",             "degrees");
            RegisterVar("PLANE LONGITUDE",            "degrees");
            RegisterVar("PLANE ALTITUDE",             "feet");
            RegisterVar("GROUND VELOCITY",            "knots");
            RegisterVar("PLANE HEADING DEGREES TRUE", "degrees");
            RegisterVar("PLANE PITCH DEGREES",        "degrees");
            RegisterVar("PLANE BANK DEGREES",         "degrees");
            RegisterVar("SIM ON GROUND",              "bool");
            RegisterVar("TRANSPONDER STATE:1",        "Enum");
            RegisterVar("COM ACTIVE FREQUENCY:1",     "MHz");
            RegisterVar("COM ACTIVE FREQUENCY:2",     "MHz");
            RegisterVar("COM TRANSMIT:1",             "Bool");
            RegisterVar("COM RECEIVE:1",  "Bool");
            RegisterVar("COM RECEIVE:2",  "Bool");
            // Binds OwnData to the definition, so received data arrives as that struct in dwData.
            _sim.RegisterDataDefineStruct<OwnData>(Def.OwnData);
            // These client events are sent by SetActiveCom and SetComRx.
            _sim.MapClientEventToSimEvent(Ev.Com1Tx, "COM1_TRANSMIT_SELECT");
            _sim.MapClientEventToSimEvent(Ev.Com2Tx, "COM2_TRANSMIT_SELECT");
            _sim.MapClientEventToSimEvent(Ev.Com1Rx, "COM1_RECEIVE_SELECT");
            _sim.MapClientEventToSimEvent(Ev.Com2Rx, "COM2_RECEIVE_SELECT");

            // Запись состояния транспондера в симулятор через SetDataOnSimObject.
            _sim.AddToDataDefinition(Def.Xpdr, "TRANSPONDER STATE:1", "Enum",
                SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            _sim.RegisterDataDefineStruct<XpdrData>(Def.Xpdr);

            _sim.OnRecvSimobjectData += (_, data) =>
            {
                // Ignores an empty payload or one that is not an OwnData.
                if (data.dwData.Length == 0 || !(data.dwData[0] is OwnData d)) return;
                Emit(d);
            };

            _sim.OnRecvAssignedObjectId += (_, d) =>
            {
                // A known request id moves the callsign into _trObj, so UpdateTraffic stops
                // creating the aircraft and starts moving it.
                if (_trReq.TryGetValue(d.dwRequestID, out var cs)) { _trObj[cs] = d.dwObjectID; _trReq.Remove(d.dwRequestID); }
                // Traffic removed before its id arrived is taken out of the sim now.
                else _sim?.AIRemoveObject(d.dwObjectID, (Req)_trSeq++);
            };

            Connected = true;
            StatusChanged?.Invoke("SimConnect: подключено к симулятору");

            // Due time 0 and period 200 ms: the first Pump runs at once, then five times a second
            // on a thread-pool thread.
            _poll = new System.Threading.Timer(_ =>
            {
                Pump();
            }, null, 0, 200);

            return true;
        }
        catch (Exception ex)
        {
            Dispose();   // setup failed after the connection was made
            StatusChanged?.Invoke($"SimConnect недоступен: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Dispatches queued messages, which fires the handlers above, then re-issues the data request.
    /// Failures are swallowed so one bad tick does not stop the timer; a broken link (COMException,
    /// the simulator has gone) is reported once.
    /// </summary>
    private void Pump()
    {
        // Connected guards the report, so only the first COMException after a connect raises
        // StatusChanged.
        try { _sim?.ReceiveMessage(); }
        catch (COMException) { if (Connected) { Connected = false; StatusChanged?.Invoke("SimConnect: связь с симулятором потеряна"); } }
        catch { }
        try
        {
            // SIM_FRAME asks for data every simulation frame, and the same Req.OwnData request is
            // issued again on each tick.
            _sim?.RequestDataOnSimObject(
                Req.OwnData,
                Def.OwnData,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.SIM_FRAME,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0u, 0u, 0u);
        }
        catch { }
    }

    private void Emit(OwnData d)
    {
        // Altitude and ground speed are truncated to whole feet and knots, and any non-zero
        // onGround counts as on the ground.
        PositionUpdated?.Invoke(new OwnPosition(
            d.lat, d.lon, (int)d.altFt, (int)d.gs,
            d.hdg, d.pitch, d.bank, d.onGround != 0.0));

        // Состояние транспондера 0 (OFF) и 1 (STBY) → 'S', любое другое → 'N'.
        var x = (int)d.xpdrState <= 1 ? 'S' : 'N';
        // The event fires only on change: a first reading of state 4 raises 'N', and later state-4
        // readings raise nothing.
        if (x != _lastXpdr)
        {
            _lastXpdr = x;
            TransponderChanged?.Invoke(x);
        }

        // MHz доходят с погрешностью (143.39999999), округляем до кГц.
        var cm = new ComRadios(
            Mhz(d.com1), Mhz(d.com2),
            d.comTx1 != 0.0 ? 1 : 2,
            d.com1Rx != 0.0,
            d.com2Rx != 0.0);
        // Active is 1 when COM TRANSMIT:1 is set and 2 otherwise; ComChanged fires only when the
        // built value differs from the last one.
        if (cm != _lastCom)
        {
            _lastCom = cm;
            ComChanged?.Invoke(cm);
        }
    }

    /// <summary>
    /// Rounds to whole kHz and prints MHz with three decimals: 143.39999 → 143400 → "143.400". A
    /// value of 1000 kHz or less, including an unset 0, shows a dash.
    /// </summary>
    private static string Mhz(double mhz)
    {
        var khz = (int)Math.Round(mhz * 1000.0);
        return khz > 1000 ? $"{khz / 1000}.{khz % 1000:000}" : "—";
    }

    public void SetActiveCom(int index)
    {
        if (_sim is null) return;
        try
        {
            // Any index other than 2 selects COM1.
            var ev = index == 2 ? Ev.Com2Tx : Ev.Com1Tx;
            // With GROUPID_IS_PRIORITY, the group argument is read as an event priority.
            _sim.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER,
                ev, 0, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }
        catch { }
    }

    public void SetComRx(int index, bool enabled)
    {
        if (_sim is null) return;
        try
        {
            var ev = index == 2 ? Ev.Com2Rx : Ev.Com1Rx;
            // Event data 1 turns receive on and 0 turns it off.
            _sim.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER,
                ev, enabled ? 1u : 0u, Grp.Highest, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
        }
        catch { }
    }

    /// <summary>
    /// Layout for Def.Xpdr: its single double matches the one FLOAT64 entry.
    /// </summary>
    private struct XpdrData { public double state; }

    public void SetTransponder(char mode)
    {
        if (_sim is null) return;
        // 'S' writes state 1 (STBY); any other char writes 4, which Emit reads back as 'N'.
        double n = mode == 'S' ? 1.0 : 4.0;
        // Set before the write so that Emit does not raise the state just written as a change.
        _lastXpdr = mode == 'S' ? 'S' : 'N';
        try
        {
            _sim.SetDataOnSimObject(Def.Xpdr, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT, new XpdrData { state = n });
        }
        catch { }
    }

    /// <summary>
    /// Field order must match the df calls in EnsureTrafficDef.
    /// </summary>
    private struct TrafficPos
    {
        public double lat, lon, altFt, pitch, bank, hdg, onGround;
    }

    private bool _trDefReady;
    /// <summary>
    /// Registers the traffic definition on the first UpdateTraffic of a connection; Dispose clears
    /// the flag so the next connection registers it again.
    /// </summary>
    private void EnsureTrafficDef()
    {
        if (_trDefReady || _sim is null) return;
        void df(string n, string u) => _sim.AddToDataDefinition(Def.TrafficPos, n, u,
            SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
        df("PLANE LATITUDE",  "degrees");
        df("PLANE LONGITUDE", "degrees");
        df("PLANE ALTITUDE",  "feet");
        df("PLANE PITCH DEGREES", "degrees");
        df("PLANE BANK DEGREES",  "degrees");
        df("PLANE HEADING DEGREES TRUE", "degrees");
        df("SIM ON GROUND", "bool");
        _sim.RegisterDataDefineStruct<TrafficPos>(Def.TrafficPos);
        _trDefReady = true;
    }

    public void UpdateTraffic(TrafficState t)
    {
        // The callsign is the key in both maps, so traffic without one is skipped.
        if (_sim is null || string.IsNullOrEmpty(t.Callsign)) return;
        EnsureTrafficDef();
        // A known id moves the aircraft. With no id and no pending request the aircraft is
        // created. While a request is pending, updates are dropped.
        if (_trObj.TryGetValue(t.Callsign, out var id))
        {
            try { _sim.SetDataOnSimObject(Def.TrafficPos, id, SIMCONNECT_DATA_SET_FLAG.DEFAULT,
                new TrafficPos { lat = t.Lat, lon = t.Lon, altFt = t.AltitudeFt, pitch = 0, bank = 0, hdg = t.Heading, onGround = t.OnGround ? 1 : 0 }); } catch { }
        }
        else if (!_trReq.ContainsValue(t.Callsign))
        {
            // Recorded before the create call so the assigned-id handler can match the reply.
            uint rq = _trSeq++;
            _trReq[rq] = t.Callsign;
            var init = new SIMCONNECT_DATA_INITPOSITION
            {
                Latitude = t.Lat, Longitude = t.Lon, Altitude = t.AltitudeFt,
                Pitch = 0, Bank = 0, Heading = t.Heading,
                OnGround = (uint)(t.OnGround ? 1 : 0),
                Airspeed = (uint)Math.Max(0, t.GroundSpeed),
            };
            // On failure the pending entry is dropped, so the next update for this callsign tries
            // again.
            try { _sim.AICreateNonATCAircraft(TitleFor(t.Model), t.Callsign, init, (Req)rq); }
            catch { _trReq.Remove(rq); }
        }
    }

    public void RemoveTraffic(string callsign)
    {
        if (_sim is not null && _trObj.TryGetValue(callsign, out var id))
        {
            try { _sim.AIRemoveObject(id, (Req)_trSeq++); } catch { }
        }
        _trObj.Remove(callsign);
        // Iterates a copy so entries can be removed while looping. This cancels pending creates,
        // and an id that still arrives for one is removed by the handler in TryConnect.
        foreach (var k in new List<KeyValuePair<uint, string>>(_trReq))
            if (k.Value == callsign) _trReq.Remove(k.Key);
    }

    /// <summary>Типовой тайтл AI-самолёта по ICAO-коду модели.</summary>
    private static string TitleFor(Traffic.ModelMatch m) => m.TypeIcao switch
    {
        "A319" or "A320" or "A321" or "A20N" or "A21N" => "Airbus A320 Neo Asobo",
        "B739" or "B737" or "B738" or "B38M"           => "Boeing 747-8i Asobo",
        "C172" or "C152"                                => "Cessna Skyhawk Asobo",
        _ => "Airbus A320 Neo Asobo",
    };

    public void Dispose()
    {
        // Stops polling and closes the connection, so the sim removes the traffic placed by it; the
        // traffic definition and object ids go with the connection.
        _poll?.Dispose();
        _sim?.Dispose();
        _sim = null;
        Connected = false;
        _trDefReady = false; _trObj.Clear(); _trReq.Clear();
    }
}
