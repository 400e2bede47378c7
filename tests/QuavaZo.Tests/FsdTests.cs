/*
 * Runs FsdClient against the FsdServer from QuavaZo.Stubs on loopback. The tests cover pilot and
 * observer login, arrival and removal events, the duplicate-callsign error, relay of flight plans
 * and positions, frequency versus private text, a UTF-8 character split across TCP writes, and
 * METAR replies. Client events arrive on another thread, so each test collects them in concurrent
 * queues and polls with Eventually.True. SignIn returns only once the server has answered, so the
 * next client's traffic is seen.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using QuavaZo.Fsd;
using QuavaZo.Stubs;

namespace QuavaZo.Tests;

// FsdClient against the FSD server stand-in on loopback.
public class FsdTests
{
    private static FsdServer Server(string? metarFile = null)
    {
        // Port 0 lets the OS choose a free port, which is read back through server.Port. This way
        // every test gets its own server.
        var server = new FsdServer(IPAddress.Loopback, 0, metarFile);
        server.Start();
        return server;
    }

    /// <summary>Signs in; the server answers #WX only after the login, so the client is known on return.</summary>
    private static async Task<FsdClient> SignIn(FsdServer server, string callsign, bool observer = false)
    {
        var c = new FsdClient();
        var answered = new ManualResetEventSlim();
        // The handler is attached before connecting, so an early $AR reply cannot slip past it.
        c.RawLine += l => { if (l.StartsWith("$AR")) answered.Set(); };
        await c.ConnectAsync("127.0.0.1", server.Port);
        if (observer) c.LoginObserver(callsign, "1000", "pw", "Наблюдатель");
        else c.LoginPilot(callsign, "1000", "pw", "Пилот");
        // ZZZZ is only a probe. An unknown station still gets an answer ("NIL" in the METAR test),
        // and any $AR reply releases the wait.
        c.RequestMetar("ZZZZ");
        Assert.True(answered.Wait(5000), "вход " + callsign);
        return c;
    }

    [Fact]
    public async Task PilotAndObserverSeeEachOtherAndLeave()
    {
        using var server = Server();
        // The tower signs in and subscribes before the pilot joins, so the pilot's arrival raises
        // PilotUpdated on it.
        using var tower = await SignIn(server, "UUEE_TWR", observer: true);
        var pilots = new ConcurrentQueue<PilotInfo>(); var removed = new ConcurrentQueue<string>();
        tower.PilotUpdated += pilots.Enqueue;
        tower.ClientRemoved += removed.Enqueue;
        using var pilot = await SignIn(server, "AFL123");
        var atc = new ConcurrentQueue<AtcInfo>();
        pilot.AtcUpdated += atc.Enqueue;

        // 18300 has the same form FreqToFsd gives, with the leading 1 and the dot dropped. For
        // example, 122.800 becomes 22800 in the text test.
        tower.SendAtcPosition(55.97, 37.41, 18300);
        Eventually.True(() => !atc.IsEmpty && !pilots.IsEmpty, "ATC на частоте, пилот в сети");
        Assert.Equal(("UUEE_TWR", "TWR", "18300", 55.97), (atc.First().Callsign, atc.First().Facility, atc.First().Frequency, atc.First().Lat));
        Assert.Equal(("AFL123", "Пилот"), (pilots.First().Callsign, pilots.First().RealName));

        // A second connection reuses the signed-in callsign, so the server must refuse the login.
        using var twin = new FsdClient();
        var errors = new ConcurrentQueue<string>();
        twin.ErrorReceived += (code, text) => errors.Enqueue(code + " " + text);
        await twin.ConnectAsync("127.0.0.1", server.Port);
        twin.LoginPilot("AFL123", "2000", "pw", "Двойник");
        Eventually.True(() => !errors.IsEmpty, "ошибка: позывной занят");
        // Single also proves that the refusal produces exactly one error event.
        Assert.Equal("001 Callsign in use", errors.Single());

        // Logout on one client must reach the other as ClientRemoved with the callsign.
        pilot.Logout();
        Eventually.True(() => removed.Contains("AFL123"), "пилот вышел");
    }

    [Fact]
    public async Task FlightPlanTypeAndPositionReachTheOtherSide()
    {
        using var server = Server();
        using var a = await SignIn(server, "UAE201");
        using var b = await SignIn(server, "AFL2");
        var seen = new ConcurrentQueue<PilotInfo>();
        b.PilotUpdated += seen.Enqueue;

        // The flight plan goes first, so its type is known when the position is relayed. "B77W/L"
        // must arrive as "B77W".
        a.SendFlightPlan(new FlightPlan { Aircraft = "B77W/L", Dep = "OMDB", Dest = "UUEE" });
        a.SendPosition(55.5, 37.5, 35000, 480, heading: 90, pitch: -2, bank: 10);
        Eventually.True(() => !seen.IsEmpty, "позиция");
        var p = seen.Single();
        // Exactly one PilotUpdated carries both the position and the flight-plan type.
        Assert.Equal(("UAE201", "B77W", 55.5, 35000, 480, 90.0), (p.Callsign, p.AircraftType, p.Lat, p.AltitudeFt, p.GroundSpeed, p.Heading));
    }

    [Fact]
    public async Task TextGoesToTheFrequencyOrPrivately()
    {
        using var server = Server();
        using var a = await SignIn(server, "AFL1");
        using var b = await SignIn(server, "AFL2");
        using var c = await SignIn(server, "AFL3");
        var toB = new ConcurrentQueue<string>(); var toC = new ConcurrentQueue<string>();
        b.TextReceived += (from, to, text) => toB.Enqueue($"{from}>{to}:{text}");
        c.TextReceived += (from, to, text) => toC.Enqueue($"{from}>{to}:{text}");

        // Both the B and C clients are expected to receive frequency text. The private message
        // reaches only AFL2, and the recipient field shows the frequency as "@22800".
        a.SendTextFreq("122.800", "Всем: привет");
        a.SendTextPrivate("AFL2", "только тебе");
        a.SendTextFreq("122.800", "конец");
        // The counts 3 and 2 follow from two frequency messages to both and one private message to
        // B. The asserts below also fix the arrival order.
        Eventually.True(() => toB.Count == 3 && toC.Count == 2, "сообщения");
        Assert.Equal(new[] { "AFL1>@22800:Всем: привет", "AFL1>AFL2:только тебе", "AFL1>@22800:конец" }, toB);
        Assert.Equal(new[] { "AFL1>@22800:Всем: привет", "AFL1>@22800:конец" }, toC);
    }

    [Fact]
    public async Task SplitCyrillicArrivesWholeAndServerTextIsAServerMessage()
    {
        // A bare TcpListener stands in for FsdServer here, so the test controls exactly where the
        // byte stream is cut.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new FsdClient();
        var text = new ConcurrentQueue<string>(); var server = new ConcurrentQueue<string>();
        client.TextReceived += (_, _, t) => text.Enqueue(t);
        client.ServerMessage += server.Enqueue;
        await client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using var peer = await listener.AcceptTcpClientAsync();
        var s = peer.GetStream();

        var line = Encoding.UTF8.GetBytes("#TMUUEE_TWR:AFL1:Привет\r\n#TMserver:AFL1:Внимание: тест\r\n");
        // "р" takes two bytes in UTF-8. Cutting one byte past the prefix leaves the first half in
        // the first write.
        int cut = Encoding.UTF8.GetByteCount("#TMUUEE_TWR:AFL1:П") + 1;   // inside "р"
        s.Write(line, 0, cut); s.Flush();
        // The pause lets the client read the first half on its own. The decoder must then carry
        // the partial character into the next read.
        Thread.Sleep(100);
        s.Write(line, cut, line.Length - cut);
        Eventually.True(() => !text.IsEmpty && !server.IsEmpty, "текст");
        Assert.Equal("Привет", text.Single());
        // A #TM from "server" goes to ServerMessage. text.Single shows it was not also raised as
        // TextReceived.
        Assert.Equal("Внимание: тест", server.Single());
        listener.Stop();
    }

    [Fact]
    public async Task MetarComesFromTheServer()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "UUEE 141030Z 24005MPS 9999 OVC020 M02/M05 Q1012\n");
        using var server = Server(file);
        using var a = await SignIn(server, "AFL1");
        var replies = new ConcurrentQueue<string>();
        a.RawLine += l => { if (l.StartsWith("$AR")) replies.Enqueue(l); };

        a.RequestMetar("UUEE");
        a.RequestMetar("XXXX");
        Eventually.True(() => replies.Count == 2, "METAR");
        // Replies follow request order, and a station missing from the file is answered with
        // "NIL".
        Assert.Equal(new[] { "$ARserver:AFL1:METAR:UUEE 141030Z 24005MPS 9999 OVC020 M02/M05 Q1012", "$ARserver:AFL1:METAR:XXXX NIL" }, replies);
        File.Delete(file);
    }
}
