/*
 * Runs VoiceClient through the VoiceServer from QuavaZo.Stubs. The WaveInEvent and WaveOutEvent
 * used here expose Latest, Feed and Played, so a test can push microphone samples and read back
 * what a client played. The tests check the device lists, that voice is heard only on the talker's
 * frequency, and that reception survives a server restart on the same port, a bad packet and a
 * second Start. Timing sleeps give UDP heartbeats and audio time to pass before the checks.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Concentus;
using Concentus.Enums;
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
        // Index -1 is the default device and is listed first in both lists.
        Assert.Equal((-1, "По умолчанию"), VoiceClient.InputDevices()[0]);
        Assert.Equal((-1, "По умолчанию"), VoiceClient.OutputDevices()[0]);
        Assert.Equal(2, VoiceClient.OutputDevices().Length);
    }

    [Fact]
    public void TalkerIsHeardOnItsFrequencyOnly()
    {
        using var server = new VoiceServer(IPAddress.Loopback, 0);
        server.Start();
        VoiceClient Start(string cs, int khz, bool radio) => Join(new VoiceClient(), server.Port, cs, khz, radio);
        var heard = new ConcurrentQueue<(bool, string, int)>(); var elsewhere = new ConcurrentQueue<string>();
        using var listener = Start("AFL2", 122800, false);
        // Latest is read right after each Start, so it holds that client's output device.
        var speaker = WaveOutEvent.Latest!;
        listener.Receiving += (on, cs, khz) => heard.Enqueue((on, cs, khz));
        using var other = Start("AFL3", 121500, true);
        var otherSpeaker = WaveOutEvent.Latest!;
        other.Receiving += (_, cs, _) => elsewhere.Enqueue(cs);
        using var talker = Start("AFL1", 122800, true);
        var mic = WaveInEvent.Latest!;
        Thread.Sleep(200);   // heartbeats registered

        talker.SetTransmit(true);
        // AsBytes reinterprets the 16-bit samples as raw PCM bytes for the microphone.
        mic.Feed(MemoryMarshal.AsBytes(Tone(24000).AsSpan()).ToArray());   // 0.5 s
        Eventually.True(() => heard.Contains((true, "AFL1", 122800)), "приём начат");
        // This waits past the 0.5 s of tone, so it is played before transmission stops.
        Thread.Sleep(600);
        talker.SetTransmit(false);
        Eventually.True(() => heard.Contains((false, "AFL1", 122800)), "приём окончен");

        // The tone peaks at 16000/32768 ≈ 0.49 of full scale. A 0.25 threshold allows for codec
        // loss.
        Assert.True(Loudest(speaker.Played()) > 0.25, "тон слышен");
        Assert.Empty(elsewhere);
        // The client on 121.500 must not hear it at all: its output peak is exactly zero.
        Assert.Equal(0, Loudest(otherSpeaker.Played()));
    }

    [Fact]
    public void ReceptionGoesOnAfterServerRestartDamagedPacketsAndStartAgain()
    {
        var server = new VoiceServer(IPAddress.Loopback, 0);
        server.Start();
        int port = server.Port;
        using var listener = Join(new VoiceClient(), port, "AFL2", 122800, false);
        var speaker = WaveOutEvent.Latest!;
        server.Dispose();
        listener.SetRadios(122800, new[] { 122800 });   // heartbeat to a closed port: the socket reports a reset
        Thread.Sleep(200);
        using var restarted = new VoiceServer(IPAddress.Loopback, port);
        restarted.Start();

        // A peer sends a damaged packet, then 40 ms Opus frames. The heartbeat goes again each time:
        // one sent before the receive loop has taken the reset gets the reset and is lost.
        using var peer = new UdpClient();
        peer.Connect(IPAddress.Loopback, port);
        using var enc = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        var opus = new byte[4000];
        // 1920 samples are 40 ms at 48 kHz. Encode returns the byte count, which trims the buffer
        // to one frame.
        var frame = opus[..enc.Encode(Tone(1920), 1920, opus, opus.Length)];
        void Talk(params byte[][] frames)
        {
            foreach (var f in frames) peer.Send(VoicePacket("AFL9", 122800, f));
        }
        Eventually.True(() =>
        {
            listener.SetRadios(122800, new[] { 122800 });
            Thread.Sleep(100);
            // The two-byte packet is not type 2 and must be dropped without stopping reception.
            // The five frames make 200 ms of tone.
            Talk(new byte[] { 3, 0 }, frame, frame, frame, frame, frame);
            Thread.Sleep(200);
            return Loudest(speaker.Played()) > 0.25;
        }, "кадры 40 мс слышны после перезапуска сервера");

        // A second Start on a running client must stop its old output and open a new one.
        Join(listener, port, "AFL2", 122800, false);   // Start again, without Stop
        Assert.Equal(PlaybackState.Stopped, speaker.PlaybackState);
        var again = WaveOutEvent.Latest!;
        Thread.Sleep(200);
        Talk(frame, frame, frame, frame, frame);
        Eventually.True(() => Loudest(again.Played()) > 0.25, "слышно после повторного Start");
    }

    private static VoiceClient Join(VoiceClient v, int port, string cs, int khz, bool radio)
    {
        v.Start("127.0.0.1", port, cs, khz, -1, -1, radio);
        v.SetRadios(khz, new[] { khz });
        return v;
    }

    /// <summary>A 440 Hz tone at half scale, 48 kHz.</summary>
    private static short[] Tone(int samples) =>
        Enumerable.Range(0, samples).Select(i => (short)(16000 * Math.Sin(2 * Math.PI * 440 * i / 48000))).ToArray();

    /// <summary>0x02 | csLen | callsign | freq u32 BE | seq u32 | opus</summary>
    private static byte[] VoicePacket(string cs, int khz, byte[] opus)
    {
        // The 8 bytes are the frequency and the sequence number. The sequence number is left zero.
        var p = new byte[2 + cs.Length + 8 + opus.Length];
        p[0] = 2; p[1] = (byte)cs.Length;
        Encoding.ASCII.GetBytes(cs).CopyTo(p, 2);
        // The frequency is written big-endian in kHz, e.g. 122800, right after the callsign.
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(2 + cs.Length), khz);
        opus.CopyTo(p, 2 + cs.Length + 8);
        return p;
    }

    private static float Loudest(byte[] ieeeFloat)
    {
        float max = 0;
        // Played returns 4-byte IEEE floats, and the result is the largest absolute sample.
        for (int i = 0; i + 4 <= ieeeFloat.Length; i += 4) max = Math.Max(max, Math.Abs(BitConverter.ToSingle(ieeeFloat, i)));
        return max;
    }
}
