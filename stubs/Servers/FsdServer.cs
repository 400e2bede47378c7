// Stand-in for the network's FSD server (TCP, port 6809): a game's server, not rebuilt here, but a
// plain relay written from what src/Fsd/FsdClient.cs sends and parses. A client is known by the
// callsign of its #AP/#AA login; positions, flight plans and frequency text go to every other
// client, private text to its addressee alone, and #WX is answered from a METAR file.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace QuavaZo.Stubs;

public sealed class FsdServer : IDisposable
{
    private sealed class Client(TcpClient tcp)
    {
        public string? Callsign;
        public void Send(string line)
        {
            var b = Encoding.UTF8.GetBytes(line + "\r\n");
            try { lock (this) tcp.GetStream().Write(b, 0, b.Length); } catch { }
        }
        public void Close() => tcp.Close();
    }

    private readonly TcpListener _listener;
    private readonly Dictionary<string, Client> _clients = new();
    private readonly Dictionary<string, string> _metars = new();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <param name="metarFile">One report a line, beginning with its ICAO code.</param>
    public FsdServer(IPAddress address, int port, string? metarFile = null)
    {
        _listener = new TcpListener(address, port);
        if (metarFile != null)
            foreach (var line in File.ReadLines(metarFile).Where(l => l.Trim().Length > 0))
                _metars[line.Trim().Split(' ')[0].ToUpperInvariant()] = line.Trim();
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await _listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => Serve(tcp));
            }
        });
    }

    private async Task Serve(TcpClient tcp)
    {
        var c = new Client(tcp);
        try
        {
            using var reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null && Handle(c, line)) { }
        }
        catch { }
        bool known;
        lock (_clients) known = c.Callsign != null && _clients.GetValueOrDefault(c.Callsign) == c && _clients.Remove(c.Callsign);
        if (known) ToOthers(c, $"#DP{c.Callsign}");
        c.Close();
    }

    /// <summary>Handles one line; false closes the client.</summary>
    private bool Handle(Client c, string line)
    {
        var f = line.Length > 3 ? line.Substring(3).Split(':') : new[] { "" };
        if (line.StartsWith("#AP") || line.StartsWith("#AA"))
        {
            lock (_clients)
            {
                if (c.Callsign != null || _clients.ContainsKey(f[0]))
                {
                    c.Send($"$ERserver:{f[0]}:001::Callsign in use");
                    return false;
                }
                _clients[c.Callsign = f[0]] = c;
            }
            // The password field (#AP: 4th, #AA: 5th) is emptied before the login is passed on.
            int pass = line[2] == 'P' ? 3 : 4;
            if (f.Length > pass) f[pass] = "";
            ToOthers(c, line[..3] + string.Join(":", f));
        }
        else if (c.Callsign == null) { }
        else if (line.StartsWith("#DP")) return false;
        else if (line.StartsWith("#WX") && f.Length > 2)
        {
            var icao = f[2].Trim().ToUpperInvariant();
            c.Send($"$ARserver:{c.Callsign}:METAR:{_metars.GetValueOrDefault(icao, icao + " NIL")}");
        }
        else if (line.StartsWith("#TM") && f.Length > 2 && !f[1].StartsWith('@'))
        {
            Client? to;
            lock (_clients) to = _clients.GetValueOrDefault(f[1]);
            to?.Send(line);
        }
        else if (line.StartsWith("#TM") || line.StartsWith('@') || line.StartsWith('%') || line.StartsWith("$FP"))
            ToOthers(c, line);
        return true;
    }

    private void ToOthers(Client from, string line)
    {
        Client[] all;
        lock (_clients) all = _clients.Values.Where(c => c != from).ToArray();
        foreach (var c in all) c.Send(line);
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) { foreach (var c in _clients.Values) c.Close(); _clients.Clear(); }
    }
}
