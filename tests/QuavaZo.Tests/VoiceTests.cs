using System.Collections.Concurrent;
using System.Net;
using NAudio.Wave;
using QuavaZo.Stubs;
using QuavaZo.Voice;

namespace QuavaZo.Tests;

// Two VoiceClients through the voice server stand-in, each with the sound-device stand-ins.
public class VoiceTests
{
    [Fact]
    public void DeviceListsOfferTheDefaultFirst()
    {
        Assert.Equal((-1, "По умолчанию"), VoiceClient.InputDevices()[0]);
        Assert.Equal((-1, "По умолчанию"), VoiceClient.OutputDevices()[0]);
        Assert.Equal(2, VoiceClient.OutputDevices().Length);
    }

    [Fact]
    public void TalkerIsHeardOnItsFrequencyOnly()
    {
        using var server = new VoiceServer(IPAddress.Loopback, 0);
        server.Start();
        VoiceClient Start(string cs, int khz, bool radio)
        {
            var v = new VoiceClient();
            v.Start("127.0.0.1", server.Port, cs, khz, -1, -1, radio);
            v.SetRadios(khz, new[] { khz });
            return v;
        }
        var heard = new ConcurrentQueue<(bool, string, int)>(); var elsewhere = new ConcurrentQueue<string>();
        using var listener = Start("AFL2", 122800, false);
        var speaker = WaveOutEvent.Latest!;
        listener.Receiving += (on, cs, khz) => heard.Enqueue((on, cs, khz));
        using var other = Start("AFL3", 121500, true);
        var otherSpeaker = WaveOutEvent.Latest!;
        other.Receiving += (_, cs, _) => elsewhere.Enqueue(cs);
        using var talker = Start("AFL1", 122800, true);
        var mic = WaveInEvent.Latest!;
        Thread.Sleep(200);   // heartbeats registered

        // 0.5 s of a 440 Hz tone at half scale, 16-bit mono 48 kHz.
        var tone = new byte[48000];
        for (int i = 0; i < tone.Length / 2; i++)
            BitConverter.GetBytes((short)(16000 * Math.Sin(2 * Math.PI * 440 * i / 48000))).CopyTo(tone, 2 * i);
        talker.SetTransmit(true);
        mic.Feed(tone);
        Eventually.True(() => heard.Contains((true, "AFL1", 122800)), "приём начат");
        Thread.Sleep(600);
        talker.SetTransmit(false);
        Eventually.True(() => heard.Contains((false, "AFL1", 122800)), "приём окончен");

        Assert.True(Loudest(speaker.Played()) > 0.25, "тон слышен");
        Assert.Empty(elsewhere);
        Assert.Equal(0, Loudest(otherSpeaker.Played()));
    }

    private static float Loudest(byte[] ieeeFloat)
    {
        float max = 0;
        for (int i = 0; i + 4 <= ieeeFloat.Length; i += 4) max = Math.Max(max, Math.Abs(BitConverter.ToSingle(ieeeFloat, i)));
        return max;
    }
}
