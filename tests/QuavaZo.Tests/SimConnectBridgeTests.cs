/*
 * Drives SimConnectBridge against SimulatorStandIn. Its UserVars and AiObjects are static and
 * shared, so each test first sets the variables it depends on. It then reads back what the bridge
 * reports or writes. The tests cover reading position, COM and transponder state, sending radio
 * and transponder changes, and placing, moving and removing AI traffic.
 */
using System.Collections.Concurrent;
using Microsoft.FlightSimulator.SimConnect;
using QuavaZo.Sim;
using QuavaZo.Traffic;

namespace QuavaZo.Tests;

// Through the SimConnect stand-in; its simulator is one for the process, so these run in order.
public class SimConnectBridgeTests
{
    private static readonly ConcurrentDictionary<string, double> Vars = SimulatorStandIn.UserVars;

    [Fact]
    public void PositionComRadiosAndTransponderComeFromTheSim()
    {
        // The fractions show that the bridge truncates: 35000.6 ft reads as 35000 and 451.2 kt as
        // 451.
        Vars["PLANE LATITUDE"] = 55.97; Vars["PLANE ALTITUDE"] = 35000.6; Vars["GROUND VELOCITY"] = 451.2;
        // 118.27499999 must show as "118.275", and a zero frequency as "—".
        Vars["COM ACTIVE FREQUENCY:1"] = 118.27499999; Vars["COM ACTIVE FREQUENCY:2"] = 0;
        // With COM TRANSMIT:1 at 0, COM2 is the active radio. Receive is off on COM1 and on on
        // COM2, which gives ComRadios(…, 2, false, true).
        Vars["COM TRANSMIT:1"] = 0; Vars["COM RECEIVE:1"] = 0; Vars["COM RECEIVE:2"] = 1;
        Vars["TRANSPONDER STATE:1"] = 4;
        using var bridge = new SimConnectBridge();
        OwnPosition? pos = null; ComRadios? com = null; var xpdr = new ConcurrentQueue<char>();
        bridge.PositionUpdated += p => pos = p;
        bridge.ComChanged += c => com = c;
        bridge.TransponderChanged += xpdr.Enqueue;

        Assert.True(bridge.TryConnect());
        Eventually.True(() => pos != null && com != null, "позиция и радио");
        Assert.Equal((55.97, 35000, 451), (pos!.Value.Lat, pos.Value.AltitudeFt, pos.Value.GroundSpeed));
        Assert.Equal(new ComRadios("118.275", "—", 2, false, true), com);
        // State 4 reads as 'N'. The single entry shows the event fires on change, not on every
        // poll.
        Assert.Equal(new[] { 'N' }, xpdr);

        Vars["TRANSPONDER STATE:1"] = 0;   // OFF is not mode C
        Eventually.True(() => xpdr.Count == 2, "транспондер выключен");
        Assert.Equal('S', xpdr.Last());
    }

    [Fact]
    public void RadioAndTransponderControlsReachTheSim()
    {
        Vars["COM TRANSMIT:1"] = 0; Vars["COM RECEIVE:1"] = 1; Vars["TRANSPONDER STATE:1"] = 4;
        using var bridge = new SimConnectBridge();
        ComRadios? com = null;
        bridge.ComChanged += c => com = c;
        Assert.True(bridge.TryConnect());
        Eventually.True(() => com?.Active == 2, "COM2 активна");

        // SetActiveCom(1) must set COM TRANSMIT:1 to 1, SetComRx(1, false) must clear COM
        // RECEIVE:1, and SetTransponder('S') must write state 1.
        bridge.SetActiveCom(1);
        bridge.SetComRx(1, false);
        bridge.SetTransponder('S');
        Eventually.True(() => com is { Active: 1, Rx1: false }, "COM1 передаёт, приём COM1 выключен");
        Assert.Equal((1.0, 0.0, 1.0), (Vars["COM TRANSMIT:1"], Vars["COM RECEIVE:1"], Vars["TRANSPONDER STATE:1"]));
    }

    [Fact]
    public void TrafficIsPlacedMovedRemovedAndTakenAwayOnDispose()
    {
        var bridge = new SimConnectBridge();
        Assert.True(bridge.TryConnect());
        // AI objects are matched by tail number, which the bridge sets to the callsign.
        SimulatorStandIn.AiAircraft? Ai(string cs) => SimulatorStandIn.AiObjects.Values.FirstOrDefault(a => a.TailNumber == cs);
        TrafficState At(string cs, double lat) => new(cs, lat, 37.4, 12000, 90, 280, false, ModelMatcher.Match(cs, "A20N"));

        // Type A20N with airline DLH must pick the "Airbus A320 Neo Asobo" model. The object
        // exists right after the call.
        bridge.UpdateTraffic(At("DLH123", 55.0));
        Assert.Equal("Airbus A320 Neo Asobo", Ai("DLH123")?.Title);
        // UpdateTraffic is called again on every poll until the stored latitude shows the move.
        Eventually.True(() => { bridge.UpdateTraffic(At("DLH123", 55.5)); return Ai("DLH123")!.Vars["PLANE LATITUDE"] == 55.5; }, "самолёт сдвинут");
        // Moving must not create a second object for the same callsign.
        Assert.Single(SimulatorStandIn.AiObjects.Values, a => a.TailNumber == "DLH123");

        // Removal is immediate, so the object is gone without waiting.
        bridge.RemoveTraffic("DLH123");
        Assert.Null(Ai("DLH123"));

        bridge.UpdateTraffic(At("AFL7", 56.0));
        Assert.NotNull(Ai("AFL7"));
        // Dispose takes away the traffic still placed and leaves the bridge disconnected.
        bridge.Dispose();
        Assert.Null(Ai("AFL7"));
        Assert.False(bridge.Connected);
    }
}
