// Stand-in for X-Plane's UDP data interface (port 49000): the simulator is a host program and is
// not rebuilt here. Written from src/Sim/XPlaneBridge.cs: it holds dataref values by name; a DREF
// packet sets one; an RREF packet subscribes its sender to a dataref under an index at a rate (per
// second), and the sender then gets RREF replies (index, float value) at that rate; rate 0 ends it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuavaZo.Stubs;

public sealed class XPlaneServer : IDisposable
{
    public const int DefaultPort = 49000;

    private sealed record Subscription(IPEndPoint To, int Index, string Dref, int Rate)
    {
        public long Due;
    }

    private readonly UdpClient _udp;
    private readonly ConcurrentDictionary<string, float> _datarefs = new();
    private readonly List<Subscription> _subs = new();
    private readonly CancellationTokenSource _cts = new();

    public XPlaneServer(IPAddress address, int port = DefaultPort) => _udp = new UdpClient(new IPEndPoint(address, port));

    public float this[string dref]
    {
        get => _datarefs.GetValueOrDefault(dref);
        set => _datarefs[dref] = value;
    }

    public void Start()
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync(_cts.Token); }
                catch (OperationCanceledException) { return; }
                catch (SocketException) { continue; }
                Handle(r.Buffer, r.RemoteEndPoint);
            }
        });
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                SendDue(Environment.TickCount64);
                try { await Task.Delay(10, _cts.Token); } catch (OperationCanceledException) { }
            }
        });
    }

    private void Handle(byte[] p, IPEndPoint from)
    {
        string tag = Encoding.ASCII.GetString(p, 0, Math.Min(4, p.Length));
        if (tag == "DREF" && p.Length >= 10)
            this[Name(p, 9)] = BitConverter.ToSingle(p, 5);
        else if (tag == "RREF" && p.Length >= 14)
        {
            int rate = BitConverter.ToInt32(p, 5), index = BitConverter.ToInt32(p, 9);
            lock (_subs)
            {
                _subs.RemoveAll(s => s.To.Equals(from) && s.Index == index);
                if (rate > 0) _subs.Add(new Subscription(from, index, Name(p, 13), rate));
            }
        }
    }

    private static string Name(byte[] p, int offset)
    {
        int end = Array.IndexOf(p, (byte)0, offset);
        return Encoding.ASCII.GetString(p, offset, (end < 0 ? p.Length : end) - offset);
    }

    /// <summary>One "RREF," packet a subscriber, with the (index, value) pairs that are due.</summary>
    private void SendDue(long now)
    {
        List<IGrouping<IPEndPoint, Subscription>> due;
        lock (_subs)
        {
            due = _subs.Where(s => s.Due <= now).GroupBy(s => s.To).ToList();
            foreach (var s in due.SelectMany(g => g)) s.Due = now + 1000 / s.Rate;
        }
        foreach (var g in due)
        {
            var pkt = new List<byte>(Encoding.ASCII.GetBytes("RREF,"));
            foreach (var s in g)
            {
                pkt.AddRange(BitConverter.GetBytes(s.Index));
                pkt.AddRange(BitConverter.GetBytes(this[s.Dref]));
            }
            try { _udp.Send(pkt.ToArray(), pkt.Count, g.Key); } catch (SocketException) { }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _udp.Dispose();
    }
}
