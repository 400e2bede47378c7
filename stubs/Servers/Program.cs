// Runs the stand-ins on this machine (see README): the FSD server on TCP and the voice server on
// UDP, both on --port (6809 by default), with METARs from --metar; with --xplane also the X-Plane
// stand-in on UDP 49000, whose datarefs can be set by typing "<dataref> <value>" lines.
using System.Globalization;
using System.Net;
using QuavaZo.Stubs;

string Arg(string name, string fallback) =>
    Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

int port = int.Parse(Arg("--port", "6809"));
using var fsd = new FsdServer(IPAddress.Any, port, Arg("--metar", Path.Combine(AppContext.BaseDirectory, "metar.txt")));
using var voice = new VoiceServer(IPAddress.Any, port);
fsd.Start();
voice.Start();
Console.WriteLine($"FSD: TCP {port}, voice: UDP {port}");

using var xplane = args.Contains("--xplane") ? new XPlaneServer(IPAddress.Any) : null;
xplane?.Start();
if (xplane != null) Console.WriteLine($"X-Plane: UDP {XPlaneServer.DefaultPort}; \"<dataref> <value>\" sets a dataref");

for (string? line; (line = Console.ReadLine()) != null;)
{
    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (xplane != null && p.Length == 2 && float.TryParse(p[1], CultureInfo.InvariantCulture, out var v)) xplane[p[0]] = v;
}
Thread.Sleep(Timeout.Infinite);   // stdin closed: serve until stopped
