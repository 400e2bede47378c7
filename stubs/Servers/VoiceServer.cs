// Stand-in for the network's voice server (UDP, on the FSD server's port number): not rebuilt
// here, a plain relay written from src/Voice/VoiceClient.cs. A heartbeat (type 1) registers the
// sender's address, callsign and receive frequencies and is answered with a pong (type 3); a voice
// packet (type 2) goes unchanged to every other client that receives its frequency.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuavaZo.Stubs;

public sealed class VoiceServer : IDisposable
{
    private readonly UdpClient _udp;
    private readonly Dictionary<IPEndPoint, (string Callsign, int[] Rx)> _clients = new();

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    public VoiceServer(IPAddress address, int port) => _udp = new UdpClient(new IPEndPoint(address, port));

    public void Start() => _ = Task.Run(async () =>
    {
        while (true)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            try { Handle(r.Buffer, r.RemoteEndPoint); } catch { /* malformed packet */ }
        }
    });

    private void Handle(byte[] p, IPEndPoint from)
    {
        int o = 2 + p[1];
        if (p[0] == 1)
        {
            // 0x01 | csLen | callsign | tx u32 | count u8 | rx u32 × count | client id
            var rx = new int[p[o + 4]];
            for (int i = 0; i < rx.Length; i++) rx[i] = U32(p, o + 5 + 4 * i);
            lock (_clients) _clients[from] = (Encoding.ASCII.GetString(p, 2, p[1]), rx);
            _udp.Send(new byte[] { 3 }, 1, from);
        }
        else if (p[0] == 2)
        {
            // 0x02 | csLen | callsign | freq u32 | seq u32 | opus
            int freq = U32(p, o);
            IPEndPoint[] to;
            lock (_clients) to = _clients.Where(c => !c.Key.Equals(from) && c.Value.Rx.Contains(freq)).Select(c => c.Key).ToArray();
            foreach (var ep in to) _udp.Send(p, p.Length, ep);
        }
    }

    private static int U32(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

    public void Dispose() => _udp.Dispose();
}
