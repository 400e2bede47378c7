// Stand-in for the sound card behind NAudio.WinMM (winmm.dll), for the Linux test build only: the
// program itself uses the real NAudio 3.3.0. One microphone and one speaker, with just the members
// that src/Voice/VoiceClient.cs uses. The microphone raises DataAvailable at the BufferMilliseconds
// pace with the PCM handed to Feed, silence otherwise; the speaker pulls from the provider given to
// Init at real-time pace and keeps what it played.
using System.Diagnostics;

namespace NAudio.Wave;

public readonly record struct DeviceCapabilities(string ProductName);

public static class WaveOut
{
    public static int DeviceCount => 1;
    public static DeviceCapabilities GetCapabilities(int device) => new("Stand-in speaker");
}

public sealed class WaveInEvent : IDisposable
{
    public static int DeviceCount => 1;
    public static DeviceCapabilities GetCapabilities(int device) => new("Stand-in microphone");
    /// <summary>The microphone made last, for a test to speak into.</summary>
    public static WaveInEvent? Latest { get; private set; }

    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public event EventHandler<WaveInEventArgs>? DataAvailable;

    private readonly Queue<byte> _pending = new();
    private volatile bool _recording;

    public WaveInEvent() => Latest = this;

    public void Feed(byte[] pcm) { lock (_pending) foreach (var b in pcm) _pending.Enqueue(b); }

    public void StartRecording()
    {
        _recording = true;
        new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            for (long tick = 1; _recording; tick++)
            {
                var buffer = new byte[WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000];
                lock (_pending)
                    for (int i = 0; i < buffer.Length && _pending.Count > 0; i++) buffer[i] = _pending.Dequeue();
                var wait = tick * BufferMilliseconds - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                if (_recording) DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        }) { IsBackground = true }.Start();
    }

    public void StopRecording() => _recording = false;
    public void Dispose() => _recording = false;
}

public sealed class WaveOutEvent : IWavePlayer
{
    /// <summary>The speaker made last, for a test to listen to.</summary>
    public static WaveOutEvent? Latest { get; private set; }

    public int NumberOfBuffers { get; set; } = 2;
    public int BufferMilliseconds { get; set; } = 100;
    public int DeviceNumber { get; set; } = -1;
    public float Volume { get; set; } = 1;
    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => _source!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    private IWaveProvider? _source;
    private readonly MemoryStream _played = new();

    public WaveOutEvent() => Latest = this;

    /// <summary>All that the speaker has played so far.</summary>
    public byte[] Played() { lock (_played) return _played.ToArray(); }

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        PlaybackState = PlaybackState.Playing;
        new Thread(() =>
        {
            var clock = Stopwatch.StartNew();
            var format = _source!.WaveFormat;
            long done = 0;
            while (PlaybackState == PlaybackState.Playing)
            {
                Thread.Sleep(BufferMilliseconds);
                long due = clock.ElapsedMilliseconds * format.AverageBytesPerSecond / 1000;
                var chunk = new byte[(due - done) / format.BlockAlign * format.BlockAlign];
                int n = _source.Read(chunk);
                lock (_played) _played.Write(chunk, 0, n);
                done += chunk.Length;
            }
        }) { IsBackground = true }.Start();
    }

    public void Pause() => PlaybackState = PlaybackState.Paused;

    public void Stop()
    {
        PlaybackState = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(null));
    }

    public void Dispose() => PlaybackState = PlaybackState.Stopped;
}
