using System.Collections.Concurrent;
using System.Net;
using QuavaZo.Sim;
using QuavaZo.Stubs;
using QuavaZo.Traffic;

namespace QuavaZo.Tests;

// Both tests use X-Plane's fixed port, so they share one class and run one after another.
public class XPlaneBridgeTests
{
    private const string Radios = "sim/cockpit2/radios/actuators/";

    [Fact]
    public void TryConnectFailsWithoutXPlane()
    {
        using var bridge = new XPlaneBridge("127.0.0.1");
        Assert.False(bridge.TryConnect());
        Assert.False(bridge.Connected);
    }

    [Fact]
    public void DatarefsComeAndGoThroughTheStandIn()
    {
        using var xp = new XPlaneServer(IPAddress.Loopback);
        xp["sim/flightmodel/position/elevation"] = 1000;      // m
        xp["sim/flightmodel/position/groundspeed"] = 100;     // m/s
        xp[Radios + "com1_frequency_hz_833"] = 118275;
        xp[Radios + "audio_com_selection"] = 7;
        xp[Radios + "audio_selection_com1"] = 1;
        xp["sim/cockpit/radios/transponder_mode"] = 3;
        xp.Start();
        using var bridge = new XPlaneBridge("127.0.0.1");
        OwnPosition? pos = null; ComRadios? com = null; var xpdr = new ConcurrentQueue<char>();
        bridge.PositionUpdated += p => pos = p;
        bridge.ComChanged += c => com = c;
        bridge.TransponderChanged += xpdr.Enqueue;

        Assert.True(bridge.TryConnect());
        Eventually.True(() => pos?.AltitudeFt == 3280 && com?.Com1 == "118.275", "позиция и радио");
        Assert.Equal(194, pos!.Value.GroundSpeed);
        Assert.Equal(new ComRadios("118.275", "—", 2, true, false), com);
        Assert.Equal(new[] { 'N' }, xpdr);

        bridge.SetActiveCom(1);
        bridge.SetComRx(2, true);
        Eventually.True(() => com is { Active: 1, Rx2: true }, "COM1 активна, приём COM2");
        Assert.Equal((6f, 1f), (xp[Radios + "audio_com_selection"], xp[Radios + "audio_selection_com2"]));
        bridge.SetTransponder('S');
        Eventually.True(() => xp["sim/cockpit/radios/transponder_mode"] == 1, "транспондер STBY");
        xp["sim/cockpit/radios/transponder_mode"] = 2;       // switched on from the panel
        Eventually.True(() => xpdr.Count == 2, "транспондер с панели");
        Assert.Equal('N', xpdr.Last());

        var model = ModelMatcher.Match("AFL1", "A321");
        bridge.UpdateTraffic(new TrafficState("AFL1", 55.5, 37.25, 3281, 270, 250, false, model));
        Eventually.True(() => xp["sim/multiplayer/position/plane1_lat"] == 55.5f, "plane1");
        Assert.Equal((37.25f, 1000f, 270f), (xp["sim/multiplayer/position/plane1_lon"],
            MathF.Round(xp["sim/multiplayer/position/plane1_el"]), xp["sim/multiplayer/position/plane1_psi"]));
        bridge.RemoveTraffic("AFL1");
        bridge.UpdateTraffic(new TrafficState("SBI2", 56.0, 38, 0, 0, 0, true, model));
        Eventually.True(() => xp["sim/multiplayer/position/plane1_lat"] == 56f, "слот plane1 освобождён");
    }
}
