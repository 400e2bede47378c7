// Stand-in for the MSFS SDK's managed SimConnect (Microsoft.FlightSimulator.SimConnect) and the
// simulator behind it. MSFS is a host program and is not rebuilt here: this holds one user aircraft
// whose simulation variables can be set by name, and the AI aircraft that clients create. Only the
// types and members that src/Sim/SimConnectBridge.cs uses. Compiled in when MSFS_SDK is not set.
using System.Collections.Concurrent;
using System.Reflection;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { FLOAT64 }
public enum SIMCONNECT_PERIOD { SIM_FRAME }
public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }
public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT }
public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY }

public struct SIMCONNECT_DATA_INITPOSITION
{
    public double Latitude, Longitude, Altitude, Pitch, Bank, Heading;
    public uint OnGround, Airspeed;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA
{
    public object[] dwData = Array.Empty<object>();
}

public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID
{
    public uint dwRequestID, dwObjectID;
}

/// <summary>The simulator: the user aircraft (object 0) and the AI aircraft, each a set of variables.</summary>
public static class SimulatorStandIn
{
    public sealed record AiAircraft(string Title, string TailNumber, ConcurrentDictionary<string, double> Vars);

    public static readonly ConcurrentDictionary<string, double> UserVars = new()
    {
        ["COM ACTIVE FREQUENCY:1"] = 122.8, ["COM TRANSMIT:1"] = 1, ["COM RECEIVE:1"] = 1,
    };
    public static readonly ConcurrentDictionary<uint, AiAircraft> AiObjects = new();
    private static int _lastObjectId;

    internal static uint NewObjectId() => (uint)Interlocked.Increment(ref _lastObjectId);

    internal static ConcurrentDictionary<string, double> VarsOf(uint objectId) => objectId == SimConnect.SIMCONNECT_OBJECT_ID_USER
        ? UserVars : AiObjects.TryGetValue(objectId, out var ai) ? ai.Vars : throw new ArgumentException("no such object");
}

public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;

    public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
    public event Action<SimConnect, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>? OnRecvAssignedObjectId;

    // Definitions are added from the caller's thread while its timer requests data.
    private readonly ConcurrentDictionary<uint, List<string>> _defs = new();
    private readonly ConcurrentDictionary<uint, Type> _structs = new();
    private readonly Dictionary<uint, string> _events = new();
    private readonly Queue<Action> _messages = new();
    private readonly List<uint> _created = new();

    /// <summary>
    /// Empty body: nothing is opened and no simulator is needed. The SDK's constructor connects to
    /// a running simulator and throws a COMException when none is running.
    /// </summary>
    public SimConnect(string name, IntPtr hWnd, uint userEventWin32, WaitHandle? hEventHandle, uint configIndex) { }

    public void AddToDataDefinition(Enum defineId, string datumName, string unitsName,
        SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
        => _defs.GetOrAdd(Convert.ToUInt32(defineId), _ => new List<string>()).Add(datumName);

    public void RegisterDataDefineStruct<T>(Enum defineId) => _structs[Convert.ToUInt32(defineId)] = typeof(T);

    public void MapClientEventToSimEvent(Enum eventId, string eventName) => _events[Convert.ToUInt32(eventId)] = eventName;

    /// <summary>
    /// Queues a single reply per call and ignores period, interval and limit. In the SDK, SIM_FRAME
    /// keeps sending data every simulation frame until the request is stopped.
    /// </summary>
    public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period,
        SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
    {
        uint def = Convert.ToUInt32(defineId);
        var type = _structs[def];
        var box = Activator.CreateInstance(type)!;
        var vars = SimulatorStandIn.VarsOf(objectId);
        var fields = Fields(type);
        for (int i = 0; i < fields.Length; i++)
            fields[i].SetValue(box, vars.TryGetValue(_defs[def][i], out var v) ? v : 0.0);
        var msg = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwData = new[] { box } };
        lock (_messages) _messages.Enqueue(() => OnRecvSimobjectData?.Invoke(this, msg));
    }

    public void SetDataOnSimObject(Enum defineId, uint objectId, SIMCONNECT_DATA_SET_FLAG flags, object data)
    {
        var names = _defs[Convert.ToUInt32(defineId)];
        var fields = Fields(data.GetType());
        var vars = SimulatorStandIn.VarsOf(objectId);
        for (int i = 0; i < fields.Length; i++) vars[names[i]] = (double)fields[i].GetValue(data)!;
    }

    /// <summary>
    /// Handles only event names ending in _TRANSMIT_SELECT or _RECEIVE_SELECT and ignores every
    /// other mapped event. The SDK passes any mapped event to the simulator.
    /// </summary>
    public void TransmitClientEvent(uint objectId, Enum eventId, uint data, Enum groupId, SIMCONNECT_EVENT_FLAG flags)
    {
        var name = _events[Convert.ToUInt32(eventId)];
        int com = name.StartsWith("COM2") ? 2 : 1;
        var vars = SimulatorStandIn.VarsOf(objectId);
        if (name.EndsWith("_TRANSMIT_SELECT"))
        {
            vars["COM TRANSMIT:1"] = com == 1 ? 1 : 0;
            vars["COM TRANSMIT:2"] = com == 2 ? 1 : 0;
        }
        else if (name.EndsWith("_RECEIVE_SELECT")) vars[$"COM RECEIVE:{com}"] = data != 0 ? 1 : 0;
    }

    /// <summary>
    /// Accepts any title. The simulator rejects a title that is not an installed aircraft.
    /// </summary>
    public void AICreateNonATCAircraft(string title, string tailNumber, SIMCONNECT_DATA_INITPOSITION init, Enum requestId)
    {
        uint id = SimulatorStandIn.NewObjectId();
        SimulatorStandIn.AiObjects[id] = new SimulatorStandIn.AiAircraft(title, tailNumber, new ConcurrentDictionary<string, double>
        {
            ["PLANE LATITUDE"] = init.Latitude, ["PLANE LONGITUDE"] = init.Longitude,
            ["PLANE ALTITUDE"] = init.Altitude, ["PLANE PITCH DEGREES"] = init.Pitch,
            ["PLANE BANK DEGREES"] = init.Bank, ["PLANE HEADING DEGREES TRUE"] = init.Heading,
            ["SIM ON GROUND"] = init.OnGround,
        });
        lock (_created) _created.Add(id);
        var msg = new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID { dwRequestID = Convert.ToUInt32(requestId), dwObjectID = id };
        lock (_messages) _messages.Enqueue(() => OnRecvAssignedObjectId?.Invoke(this, msg));
    }

    public void AIRemoveObject(uint objectId, Enum requestId)
    {
        SimulatorStandIn.AiObjects.TryRemove(objectId, out _);
        lock (_created) _created.Remove(objectId);
    }

    /// <summary>Raises the events of the messages queued since the last call.</summary>
    public void ReceiveMessage()
    {
        while (true)
        {
            Action? next;
            lock (_messages) if (!_messages.TryDequeue(out next)) return;
            next();
        }
    }

    /// <summary>Closing the connection removes its AI aircraft, as the simulator does when a client leaves.</summary>
    public void Dispose()
    {
        lock (_created) { foreach (var id in _created) SimulatorStandIn.AiObjects.TryRemove(id, out _); _created.Clear(); }
    }

    private static FieldInfo[] Fields(Type t) =>
        t.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.MetadataToken).ToArray();
}
