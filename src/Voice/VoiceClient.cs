/*
 * Runs the radio voice link over UDP. PttHook polls a key and reports press changes. While
 * transmitting is on, VoiceClient captures the microphone, encodes 20 ms Opus frames and sends
 * them tagged with callsign, transmit frequency and sequence number. A receive loop decodes
 * incoming frames into one buffer per callsign, mixed into a single output device. A periodic
 * heartbeat tells the server the transmit and receive frequencies, and server pongs plus a 200 ms
 * timer drive the connection-lost and receive-silence events; Start opens the session and Stop
 * releases it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Concentus;
using Concentus.Enums;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace QuavaZo.Voice
{
    // Глобальный push-to-talk через опрос клавиши.
    public sealed class PttHook : IDisposable
    {
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);
        public event Action<bool> PttChanged;
        public int VirtualKey { get; set; } = 0x2D;   // INSERT по умолчанию
        private const long HangMs = 250;  // удержание PTT после отпускания — покрывает автоповтор
        private System.Threading.Timer _timer; private bool _active; private long _lastDown;
        public bool Install()
        {
            if (_timer != null) return true;            // идемпотентно
            // Polls every 15 ms starting at once; a second Install keeps the existing timer.
            _timer = new System.Threading.Timer(_ => Poll(), null, 0, 15);
            return true;
        }
        private void Poll()
        {
            try
            {
                // The high bit of GetAsyncKeyState means the key is down right now; a key code of
                // 0 disables PTT.
                bool down = VirtualKey != 0 && (GetAsyncKeyState(VirtualKey) & 0x8000) != 0;
                long now = Environment.TickCount64;
                if (down) _lastDown = now;
                // After release, PTT stays on until 250 ms have passed since the last down poll:
                // released at 1000 ms, it drops on the first poll at or after 1250 ms. PttChanged
                // fires only on a change, on the timer thread.
                bool want = down || (_active && (now - _lastDown) < HangMs);
                if (want != _active) { _active = want; PttChanged?.Invoke(want); }
            }
            catch { }
        }
        /// <summary>
        /// Disposing while active reports a final false so listeners see PTT end.
        /// </summary>
        public void Dispose() { _timer?.Dispose(); _timer = null; if (_active) { _active = false; PttChanged?.Invoke(false); } }
    }

    // Радиоэффект: HPF 300 Гц + LPF 3000 Гц + насыщение с шумом.
    public sealed class RadioEffect
    {
        private readonly BiQuadFilter _hp, _lp;
        private readonly Random _rng = new Random();
        public RadioEffect(int sampleRate)
        {
            // Both filters keep state between calls, so one RadioEffect should serve one
            // continuous stream; VoiceClient keeps one per callsign.
            _hp = BiQuadFilter.HighPassFilter(sampleRate, 300, 0.7f);
            _lp = BiQuadFilter.LowPassFilter(sampleRate, 3000, 0.7f);
        }
        public void Process(short[] pcm, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Samples are scaled to about -1..1. A value of 0.5 after filtering becomes
                // tanh(0.8)×0.85 ≈ 0.565, then up to ±0.02 of noise is added and the result is
                // clamped back to the 16-bit range.
                float x = pcm[i] / 32768f;
                x = _hp.Transform(x);
                x = _lp.Transform(x);
                x = (float)Math.Tanh(x * 1.6f) * 0.85f;
                x += (float)(_rng.NextDouble() * 2 - 1) * 0.020f;  // шум
                int v = (int)(x * 32768); pcm[i] = (short)(v > 32767 ? 32767 : v < -32768 ? -32768 : v);
            }
        }
    }

    public sealed class VoiceClient : IDisposable
    {
        // Голос: Opus, 48 кГц, ~24 kbps.
        private const int SampleRate = 48000;
        private const int Channels = 1;
        private const int FrameSize = 960;             // 20 мс при 48 кГц
        public const string CodecName = "Opus 48 kHz · 24 kbps";

        public static string AppVersion { get; } = ResolveVersion();
        // Идентификатор клиента в heartbeat.
        public static string ClientId { get; set; } = "QuavaZo/" + AppVersion;

        /// <summary>Версия приложения из атрибутов сборки: 1.2.4+abc → 1.2.4.</summary>
        private static string ResolveVersion()
        {
            var asm = Assembly.GetExecutingAssembly();
            string v = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? asm.GetName().Version?.ToString() ?? "1.0";
            int plusPos = v.IndexOf('+');
            return plusPos >= 0 ? v[..plusPos] : v;
        }
        // Таймаут «мёртвый коннект»: 12 с без pong, heartbeat каждые 5 с.
        private static readonly long PongTimeoutTicks = TimeSpan.FromSeconds(12).Ticks;

        // Перечень аппаратных устройств захвата (микрофон) для окна настроек.
        public static (int Id, string Name)[] InputDevices()
        {
            // Entry -1 stands for the system default device and is always first, so the list is
            // never empty.
            var list = new List<(int, string)> { (-1, "По умолчанию") };
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
                list.Add((i, WaveInEvent.GetCapabilities(i).ProductName));
            return list.ToArray();
        }
        public static (int Id, string Name)[] OutputDevices()
        {
            var list = new List<(int, string)> { (-1, "По умолчанию") };
            for (int i = 0; i < WaveOut.DeviceCount; i++)
                list.Add((i, WaveOut.GetCapabilities(i).ProductName));
            return list.ToArray();
        }

        /// <summary>
        /// Start replaces this with a new socket connected to the server.
        /// </summary>
        private UdpClient _udp = new UdpClient();
        private readonly IOpusEncoder _enc;
        private string _callsign = "";
        private int _txFreq;
        private volatile bool _transmitting;
        /// <summary>
        /// Incremented atomically for each sent voice packet, so the first packet carries 1.
        /// </summary>
        private int _seq;
        private System.Threading.Timer _hb;
        private CancellationTokenSource _cts;

        public event Action<string> Status;
        /// <summary>Своя передача включена (true) / выключена (false).</summary>
        public event Action<bool> Transmitting;
        // Приём: true на входящий кадр (новый позывной), false после тишины > RxSilenceTicks;
        // последний параметр — частота, на которой пришёл кадр.
        public event Action<bool, string, int> Receiving;

        private readonly object _lock = new object();
        private readonly Dictionary<string, BufferedWaveProvider> _incoming = new Dictionary<string, BufferedWaveProvider>();
        private readonly Dictionary<string, IOpusDecoder> _decoders = new Dictionary<string, IOpusDecoder>();
        private readonly Dictionary<string, RadioEffect> _effects = new Dictionary<string, RadioEffect>();
        // настройки из окна
        private int _inDev, _outDev = -1;
        private bool _radio = true;
        private WaveInEvent _mic;
        private IWavePlayer _out;
        private MixingSampleProvider _mixer;

        // Связь — pong от сервера; RX — входящий кадр.
        private volatile bool _rxActive;
        private long _lastRxTicks;
        private System.Threading.Timer _rxTimer;
        /// <summary>
        /// 4,000,000 ticks of 100 ns is 0.4 s; with the 200 ms check timer, the end of reception is
        /// reported roughly 0.4 to 0.6 s after the last frame.
        /// </summary>
        private const long RxSilenceTicks = 4_000_000;   // 0.4 с
        private long _lastPongTicks;
        private bool _connLost;
        private int _lastRxFreq;
        private string _lastTalker = "";

        public VoiceClient()
        {
            _enc = OpusCodecFactory.CreateEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP);
            _enc.Bitrate = 24000;
        }

        public void Start(string host, int port, string callsign, int freqKhz,
            int inputDevice = 0, int outputDevice = -1, bool radioEffects = true)
        {
            // Start can be called again, so the previous session (timers, devices, socket, decoders)
            // is released before a new one is made.
            Stop();
            _callsign = callsign; _txFreq = freqKhz; _inDev = inputDevice; _outDev = outputDevice; _radio = radioEffects;
            _udp = new UdpClient();
            _udp.Connect(host, port);
            _cts = new CancellationTokenSource();
            var mono = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);
            // ReadFully makes the mixer return silence when it has no inputs, so the output device
            // keeps playing before anyone talks and between transmissions.
            _mixer = new MixingSampleProvider(mono) { ReadFully = true };
            _out = new WaveOutEvent { NumberOfBuffers = 2, BufferMilliseconds = 60, DeviceNumber = _outDev };   // outputDevice = -1 → Windows-устройство по умолчанию; 2 × 60 = 120 мс
            _out.Init(_mixer.ToWaveProvider());
            _out.Play();
            // 20 ms buffers of 16-bit mono at 48 kHz hold 960 samples, exactly one Opus frame per
            // DataAvailable.
            _mic = new WaveInEvent { DeviceNumber = _inDev, WaveFormat = new WaveFormat(SampleRate, 16, Channels), BufferMilliseconds = 20 };
            _mic.DataAvailable += OnMic;
            _mic.StartRecording();
            _lastPongTicks = DateTime.UtcNow.Ticks;   // считаем сервер живым с момента подключения
            _connLost = false;
            // The receive loop runs on the thread pool until Stop cancels this session's token.
            _ = Task.Run(() => ReceiveLoop(_cts.Token));
            // The first heartbeat goes out at once, then every 5 s; SendHeartbeat returns early
            // while no frequency is set.
            _hb = new System.Threading.Timer(_ => SendHeartbeat(), null, 0, 5000);
            _rxTimer = new System.Threading.Timer(_ => CheckRxSilence(), null, 200, 200);   // тишина в эфире → отдача
            Status?.Invoke($"Voice: подключён к {host}:{port}");
        }

        // Передача и приём на одной частоте.
        public void SetFrequency(int freqKhz) => SetRadios(freqKhz, new[] { freqKhz });

        // TX и приём независимы.
        private readonly HashSet<int> _rxFreqs = new HashSet<int>();
        public void SetRadios(int txKhz, IEnumerable<int> rxKhz)
        {
            _txFreq = txKhz;
            // Frequencies of 0 or below are dropped. The set is refilled under the lock because
            // SendHeartbeat copies it from timer threads.
            lock (_lock) { _rxFreqs.Clear(); foreach (int k in rxKhz) if (k > 0) _rxFreqs.Add(k); }
            // Sending at once lets the server learn the new frequencies without waiting up to 5 s
            // for the timer.
            SendHeartbeat();
        }
        public void SetTransmit(bool on)
        {
            // Repeated calls with the same state are ignored, so Transmitting fires only on a
            // change.
            if (_transmitting == on) return;
            _transmitting = on;
            Transmitting?.Invoke(on);
        }

        private void OnMic(object s, WaveInEventArgs e)
        {
            // Microphone buffers arrive continuously; they are dropped unless transmitting on a
            // positive frequency.
            if (!_transmitting || _txFreq <= 0) return;
            // Samples are 16-bit, so 1920 bytes give 960 samples and one frame; samples after the
            // last whole frame are not sent.
            int samples = e.BytesRecorded / 2;
            var pcm = new short[samples];
            Buffer.BlockCopy(e.Buffer, 0, pcm, 0, e.BytesRecorded);
            // 4000 bytes is the output limit passed to the encoder for each frame; at 24 kbps a 20
            // ms frame is about 60 bytes.
            var opus = new byte[4000];
            for (int off = 0; off + FrameSize <= samples; off += FrameSize)
            {
                int len = _enc.Encode(pcm.AsSpan(off, FrameSize), FrameSize, opus, opus.Length);
                SendVoice(opus, len);
            }
        }

        private void SendVoice(byte[] opus, int len)
        {
            // Пакет: 0x02 | csLen u8 | csLen байт | freq u32 BE | seq u32 BE | opus
            var cs = Encoding.ASCII.GetBytes(_callsign);
            // For callsign "AB12" (4 bytes), the frequency sits at offset 6, the sequence number
            // at 10 and the Opus data from 14, for a total of 14 + len.
            var pkt = new byte[2 + cs.Length + 8 + len];
            pkt[0] = 2; pkt[1] = (byte)cs.Length;
            Array.Copy(cs, 0, pkt, 2, cs.Length);
            int o = 2 + cs.Length;
            WriteU32(pkt, o, (uint)_txFreq);
            WriteU32(pkt, o + 4, (uint)Interlocked.Increment(ref _seq));
            Array.Copy(opus, 0, pkt, o + 8, len);
            try { _udp.Send(pkt, pkt.Length); } catch { }
        }

        // Heartbeat: тип 0x01, callsign, TX-частота u32, массив rxFreqs
        // (u8 count + u32 на приёмник) и идентификатор клиента (u8 len + ascii).
        private void SendHeartbeat()
        {
            int[] rx;
            lock (_lock) rx = new List<int>(_rxFreqs).ToArray();
            // Nothing is sent while neither a transmit frequency nor any receive frequency is set.
            if (_txFreq <= 0 && rx.Length == 0) return;
            var cs = Encoding.ASCII.GetBytes(_callsign);
            var cid = ClientIdBytes;
            // With a 4-byte callsign, two receivers and a 10-byte client id, the packet is
            // 2+4+4+1+8+1+10 = 30 bytes.
            var pkt = new byte[2 + cs.Length + 4 + 1 + 4 * rx.Length + 1 + cid.Length];
            pkt[0] = 1; pkt[1] = (byte)cs.Length;
            Array.Copy(cs, 0, pkt, 2, cs.Length);
            int o = 2 + cs.Length;
            // Negative frequencies go out as 0.
            WriteU32(pkt, o, (uint)Math.Max(0, _txFreq));
            pkt[o + 4] = (byte)rx.Length;
            o += 5;
            foreach (int f in rx) { WriteU32(pkt, o, (uint)f); o += 4; }
            pkt[o] = (byte)cid.Length;
            Array.Copy(cid, 0, pkt, o + 1, cid.Length);
            try { _udp.Send(pkt, pkt.Length); } catch { }
        }

        // 0x03 pong от сервера = связь жива.
        private async Task ReceiveLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult r;
                // A reset reported by the connected socket (server briefly away) is not the end.
                try { r = await _udp.ReceiveAsync(ct); } catch (SocketException) { continue; } catch { break; }
                var buf = r.Buffer;
                // Any packet starting with 3 counts as a pong and refreshes the liveness time,
                // reporting recovery once after a loss.
                if (buf.Length >= 1 && buf[0] == 3) { _lastPongTicks = DateTime.UtcNow.Ticks; if (_connLost) { _connLost = false; Status?.Invoke("Voice: связь восстановлена"); } }
                if (buf.Length < 3 || buf[0] != 2) continue;
                int csLen = buf[1];
                // Frames shorter than the header for their declared callsign length are ignored.
                if (buf.Length < 2 + csLen + 8) continue;
                string cs = Encoding.ASCII.GetString(buf, 2, csLen);
                int o = 2 + csLen;
                // The frequency is big-endian, matching WriteU32; the sequence number at o+4 is
                // not read, and the Opus payload begins at o+8.
                int freq = (buf[o] << 24) | (buf[o + 1] << 16) | (buf[o + 2] << 8) | buf[o + 3];
                DecodeAndPlay(cs, buf, o + 8, buf.Length - (o + 8));
                _lastRxTicks = DateTime.UtcNow.Ticks; _lastRxFreq = freq;
                // Receiving(true) fires when reception starts and again whenever a different
                // callsign is heard, not for every frame.
                if (!_rxActive || cs != _lastTalker) { _rxActive = true; _lastTalker = cs; Receiving?.Invoke(true, cs, freq); }
            }
        }
        // Тишина в эфире > 0.4 с → отдача; нет pong дольше таймаута → «нет связи».
        private void CheckRxSilence()
        {
            // Runs every 200 ms on a timer thread; each condition is reported once until new audio
            // or a pong resets it.
            if (_rxActive && DateTime.UtcNow.Ticks - _lastRxTicks > RxSilenceTicks) { _rxActive = false; Receiving?.Invoke(false, _lastTalker, _lastRxFreq); }
            if (!_connLost && DateTime.UtcNow.Ticks - _lastPongTicks > PongTimeoutTicks) { _connLost = true; Status?.Invoke("Voice: НЕТ СВЯЗИ с голосовым сервером"); }
        }

        private void DecodeAndPlay(string cs, byte[] data, int off, int len)
        {
            if (len <= 0) return;
            IOpusDecoder dec;
            BufferedWaveProvider buf;
            lock (_lock)
            {
                // The decoder and buffer are created on a callsign's first frame; each buffer
                // joins the mixer only once, since later frames find it in the dictionary.
                if (!_decoders.TryGetValue(cs, out dec))
                {
                    dec = OpusCodecFactory.CreateDecoder(SampleRate, Channels);
                    _decoders[cs] = dec;
                }
                if (!_incoming.TryGetValue(cs, out buf))
                {
                    // Each callsign gets three seconds of audio; when playback falls behind,
                    // samples past that are discarded instead of throwing.
                    buf = new BufferedWaveProvider(new WaveFormat(SampleRate, 16, Channels), TimeSpan.FromSeconds(3)) { DiscardOnBufferOverflow = true };
                    _incoming[cs] = buf;
                    _mixer.AddMixerInput(buf.ToSampleProvider());     // все входящие — в один микс, буфер на каждый позывной
                }
            }
            // 5760 samples is 120 ms at 48 kHz, the longest frame Opus allows.
            var pcm = new short[FrameSize * 6];
            // n is the number of decoded samples for mono audio; a damaged packet is skipped.
            int n;
            // Decoding runs outside the lock, so one callsign's frame does not hold up access to
            // the shared dictionaries.
            try { n = dec.Decode(data.AsSpan(off, len), pcm.AsSpan(), pcm.Length); } catch (OpusException) { return; }
            if (n <= 0) return;
            // Радиоэффект по позывному — до сведения в микс.
            if (_radio)
            {
                RadioEffect eff;
                lock (_lock) { if (!_effects.TryGetValue(cs, out eff)) { eff = new RadioEffect(SampleRate); _effects[cs] = eff; } }
                eff.Process(pcm, n);
            }
            // n samples become n*2 bytes of 16-bit PCM for the buffer.
            var bytes = new byte[n * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            buf.AddSamples(bytes, 0, bytes.Length);
        }

        private static void WriteU32(byte[] b, int o, uint v)
        {
            // Big-endian: 7250 (0x00001C52) is written as 00 00 1C 52.
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        public void Stop()
        {
            // Cancelling the token stops the receive loop, and the timers are disposed so that no
            // new heartbeats or silence checks are scheduled.
            _cts?.Cancel();
            _hb?.Dispose();
            _rxTimer?.Dispose();
            if (_rxActive) { _rxActive = false; Receiving?.Invoke(false, _lastTalker, _lastRxFreq); }   // радио гаснет при отключении
            try { _mic?.StopRecording(); _mic?.Dispose(); } catch { }
            try { _out?.Stop(); _out?.Dispose(); } catch { }
            try { _udp.Close(); } catch { }
            lock (_lock)
            {
                foreach (var d in _decoders.Values) { try { d.Dispose(); } catch { } }
                // Dropping the per-callsign buffers and effects means the next session starts with
                // fresh decoders, filters and mixer inputs.
                _decoders.Clear(); _incoming.Clear(); _effects.Clear();
            }
            _lastTalker = ""; _rxFreqs.Clear();
        }

        private static byte[] ClientIdBytes => Encoding.ASCII.GetBytes(ClientId);

        /// <summary>
        /// The encoder outlives Stop so Start can be called again; only Dispose releases it.
        /// </summary>
        public void Dispose() { Stop(); _enc.Dispose(); }
    }
}
