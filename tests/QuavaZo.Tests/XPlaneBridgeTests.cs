/*
 * Tests XPlaneBridge against XPlaneServer from QuavaZo.Stubs, a dataref store read and written by
 * indexer. Without the server, TryConnect fails. With it, position, COM and transponder datarefs
 * become bridge events, bridge setters write datarefs back, and traffic fills multiplayer plane
 * slots.
 */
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
        // 1000 m is 3280.84 ft, and 100 m/s is 194.38 kt. The test expects 3280 and 194, so both
        // are truncated.
        xp["sim/flightmodel/position/elevation"] = 1000;      // m
        xp["sim/flightmodel/position/groundspeed"] = 100;     // m/s
        xp[Radios + "com1_frequency_hz_833"] = 118275;
        // 7 reads as COM2 active. SetActiveCom(1) must write 6.
        xp[Radios + "audio_com_selection"] = 7;
        xp[Radios + "audio_selection_com1"] = 1;
        // Mode 3 reads as 'N', and so does mode 2 later. SetTransponder('S') must write 1.
        xp["sim/cockpit/radios/transponder_mode"] = 3;
        xp.Start();
        using var bridge = new XPlaneBridge("127.0.0.1");
        OwnPosition? pos = null; ComRadios? com = null; var xpdr = new ConcurrentQueue<char>();
        bridge.PositionUpdated += p => pos = p;
        bridge.ComChanged += c => com = c;
        bridge.TransponderChanged += xpdr.Enqueue;

        Assert.True(bridge.TryConnect());
        Eventually.True(() => pos is { AltitudeFt: 3280, GroundSpeed: 194 } && com == new ComRadios("118.275", "—", 2, true, false)
            && xpdr.LastOrDefault() == 'N', "позиция, радио и транспондер");

        bridge.SetActiveCom(1);
        bridge.SetComRx(2, true);
        Eventually.True(() => com is { Active: 1, Rx2: true }, "COM1 активна, приём COM2");
        Assert.Equal((6f, 1f), (xp[Radios + "audio_com_selection"], xp[Radios + "audio_selection_com2"]));
        bridge.SetTransponder('S');
        Eventually.True(() => xp["sim/cockpit/radios/transponder_mode"] == 1, "транспондер STBY");
        // COM2 comes after the transponder in each reply: once it shows, the bridge has read STBY back.
        xp[Radios + "com2_frequency_hz_833"] = 121500;
        Eventually.True(() => com?.Com2 == "121.500", "COM2 после STBY");
        // Only events raised after this count are counted, so the earlier 'N' cannot satisfy the
        // wait.
        int raised = xpdr.Count;
        xp["sim/cockpit/radios/transponder_mode"] = 2;       // switched on from the panel
        Eventually.True(() => xpdr.Count > raised && xpdr.Last() == 'N', "транспондер с панели");

        var model = ModelMatcher.Match("AFL1", "A321");
        // 3281 ft is about 1000.05 m, which rounds to the 1000 expected in the el dataref.
        bridge.UpdateTraffic(new TrafficState("AFL1", 55.5, 37.25, 3281, 270, 250, false, model));
        const string plane1 = "sim/multiplayer/position/plane1_";
        Eventually.True(() => (xp[plane1 + "lat"], xp[plane1 + "lon"], MathF.Round(xp[plane1 + "el"]), xp[plane1 + "psi"])
            == (55.5f, 37.25f, 1000f, 270f), "plane1");
        bridge.RemoveTraffic("AFL1");
        bridge.UpdateTraffic(new TrafficState("SBI2", 56.0, 38, 0, 0, 0, true, model));
        // After the removal, the next aircraft reuses the freed plane1 slot.
        Eventually.True(() => xp[plane1 + "lat"] == 56f, "слот plane1 освобождён");
    }
}
