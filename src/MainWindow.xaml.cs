/*
 * Main WPF window that joins the FSD text and position client, the voice client, the push-to-talk
 * hook and a simulator bridge chosen from settings. Their events arrive off the UI thread, and Ui
 * queues them onto the dispatcher before they touch controls or the two grid collections.
 * Connecting runs in order: build and try the bridge (or go on in demo mode), open FSD, log in as
 * pilot or observer, start voice, then push the radio state. A non-null _info marks a live session
 * and gates position sends, radio pushes, text and METAR requests. Disconnect resets all of it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuavaZo.Fsd;
using QuavaZo.Sim;
using QuavaZo.Traffic;
using QuavaZo.Voice;

namespace QuavaZo;

public partial class MainWindow : Window
{
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly FsdClient _fsd = new();
    private readonly VoiceClient _voice = new();
    private readonly PttHook _ptt = new();
    private readonly ObservableCollection<AtcRow> _atc = new();
    private readonly ObservableCollection<TrafficRow> _traffic = new();
    private ISimBridge? _sim;
    private FlightPlan? _plan;
    private ConnectInfo? _info;                 // null — не подключены
    private OwnPosition _pos;
    private long _lastPosSent;                  // Environment.TickCount64 последней позиции
    /// <summary>
    /// 'S' is the first letter of "SNY", so it agrees with CbXpdr.SelectedIndex = 0 set in the
    /// constructor.
    /// </summary>
    private char _xpdrMode = 'S';
    /// <summary>
    /// The "—" text parses to 0 in Khz, so ActiveKhz stays 0 and both receivers stay off until the
    /// simulator's first OnCom.
    /// </summary>
    private ComRadios _com = new("—", "—", 1, false, false);

    public MainWindow()
    {
        InitializeComponent();
        GridAtc.ItemsSource = _atc;
        GridTraffic.ItemsSource = _traffic;
        LblCodec.Text = VoiceClient.CodecName;
        CbXpdr.SelectedIndex = 0;

        // События сети, голоса и PTT приходят не из UI-потока.
        _fsd.TextReceived += (from, to, text) => Ui(() => Log($"{from} → {to}: {text}"));
        _fsd.ServerMessage += m => Ui(() => Log("Сервер: " + m));
        _fsd.ErrorReceived += (code, text) => Ui(() => Log($"Ошибка {code}: {text}"));
        // $ARserver:<cs>:METAR:<report>
        _fsd.RawLine += l => { if (l.StartsWith("$AR")) Ui(() => Log("METAR: " + l.Split(':', 4)[^1])); };
        _fsd.AtcUpdated += a => Ui(() => OnAtc(a));
        _fsd.PilotUpdated += p => Ui(() => OnPilot(p));
        _fsd.ClientRemoved += cs => Ui(() => OnRemoved(cs));
        _fsd.Disconnected += () => Ui(Disconnect);
        _voice.Status += s => Ui(() => Log(s));
        _voice.Transmitting += on => Ui(() => LblTx.Foreground = on ? Brushes.Red : Brushes.Gray);
        _voice.Receiving += (on, cs, khz) => Ui(() => OnReceiving(on, cs, khz));
        _ptt.PttChanged += on => Ui(() => _voice.SetTransmit(on));
        _ptt.VirtualKey = _settings.PttKey;
        _ptt.Install();
    }

    /// <summary>
    /// BeginInvoke queues the action and returns at once, so a network or audio thread never waits
    /// for the UI.
    /// </summary>
    private void Ui(Action a) => Dispatcher.BeginInvoke(a);

    private void Log(string s)
    {
        TbLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {s}\n");
        TbLog.ScrollToEnd();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        // Симулятор и устройства применяются при следующем подключении.
        if (new SettingsWindow(_settings) { Owner = this }.ShowDialog() == true) _ptt.VirtualKey = _settings.PttKey;
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        // The same button disconnects while a session is live.
        if (_info != null) { Disconnect(); return; }
        var dlg = new ConnectWindow(_settings) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Result is not { } info) return;

        // Kept disabled across the awaits so a second click cannot start a parallel connect.
        BtnConnect.IsEnabled = false;
        // Stored in a local as well, so Drop disposes this bridge even though the field may
        // change.
        var sim = _sim = _settings.Sim == SimKind.XPlane ? new XPlaneBridge(_settings.XPlaneHost) : new SimConnectBridge();
        sim.StatusChanged += s => Ui(() => LblStatus.Text = s);
        sim.PositionUpdated += p => Ui(() => OnPosition(p));
        sim.TransponderChanged += m => Ui(() => ShowXpdr(m));
        sim.ComChanged += c => Ui(() => OnCom(c));
        // X-Plane ждёт ответа до 1.5 с — не в UI-потоке.
        if (!await Task.Run(sim.TryConnect))
        {
            // Without demo mode, a missing simulator aborts the connect. With it, the session goes
            // on and _pos keeps its default or last value.
            if (!_settings.DemoMode) { Drop(); return; }
            Log("Демо-режим: без симулятора");
        }
        // If the server cannot be reached, Drop disposes the bridge and only the connect button
        // comes back.
        try { await _fsd.ConnectAsync(info.Server, info.Port); }
        catch (Exception ex) { Log($"Сервер {info.Server}:{info.Port} недоступен: {ex.Message}"); Drop(); return; }

        // Set only after FSD connects, so OnPosition sends nothing before this point.
        _info = info;
        if (info.Observer)
        {
            _fsd.LoginObserver(info.Callsign, info.Cid, info.Password, info.RealName);
            // Sends whatever _pos holds now, which is zeroes if the simulator has not reported
            // yet.
            _fsd.SendAtcPosition(_pos.Lat, _pos.Lon);
        }
        else _fsd.LoginPilot(info.Callsign, info.Cid, info.Password, info.RealName);
        // Starts on ActiveKhz, which is 0 if no COM state has arrived yet.
        _voice.Start(info.Server, info.Port, info.Callsign, ActiveKhz,
            _settings.InputDevice, _settings.OutputDevice, _settings.RadioEffects);
        // Pushes COM state that OnCom stored earlier, while ApplyRadios still returned early
        // because _info was null.
        ApplyRadios();
        BtnConnect.Content = "Отключиться";
        BtnConnect.IsEnabled = BtnPlan.IsEnabled = true;
        Log($"Подключено: {info.Callsign}");

        void Drop()
        {
            sim.Dispose();
            _sim = null;
            BtnConnect.IsEnabled = true;
        }
    }

    /// <summary>Кнопка «Отключиться», обрыв связи и закрытие окна.</summary>
    private void Disconnect()
    {
        // The guard makes repeat calls harmless, since the button, a Disconnected event and
        // OnClosed can all land here.
        if (_info == null) return;
        _info = null;
        // The IOException is swallowed so that voice, simulator and list teardown still run on a
        // dead link.
        try { _fsd.Logout(); } catch (IOException) { /* связь уже оборвана */ }
        _voice.Stop();
        _sim?.Dispose();
        _sim = null;
        _atc.Clear();
        _traffic.Clear();
        BtnConnect.Content = "Подключиться";
        BtnPlan.IsEnabled = false;
        Log("Отключено");
    }

    private void OnPosition(OwnPosition p)
    {
        _pos = p;
        // Позиция в сеть — раз в 5 с.
        if (_info == null || Environment.TickCount64 - _lastPosSent < 5000) return;
        _lastPosSent = Environment.TickCount64;
        if (_info.Observer) _fsd.SendAtcPosition(p.Lat, p.Lon);
        else _fsd.SendPosition(p.Lat, p.Lon, p.AltitudeFt, p.GroundSpeed, p.Heading, p.Pitch, p.Bank, mode: _xpdrMode);
    }

    // Транспондер: режим с панели симулятора и из окна уходит с позицией.
    private void ShowXpdr(char mode)
    {
        _xpdrMode = mode;
        // Maps 'S'→0, 'N'→1, 'Y'→2, and any other char to -1, which clears the selection.
        // _xpdrMode is set first, so the SelectionChanged this raises finds a matching tag and
        // does not echo the mode back to the simulator.
        CbXpdr.SelectedIndex = "SNY".IndexOf(mode);
    }

    private void OnXpdrChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when nothing is selected or the mode is unchanged, which stops the loop with
        // ShowXpdr.
        if (CbXpdr.SelectedItem is not ComboBoxItem { Tag: string tag } || tag[0] == _xpdrMode) return;
        _xpdrMode = tag[0];
        _sim?.SetTransponder(_xpdrMode);
    }

    private void OnCom(ComRadios c)
    {
        _com = c;
        LblCom1.Text = c.Com1;
        LblCom2.Text = c.Com2;
        RbCom1.IsChecked = c.Active == 1;
        RbCom2.IsChecked = c.Active == 2;
        ChkRx1.IsChecked = c.Rx1;
        ChkRx2.IsChecked = c.Rx2;
        ApplyRadios();
    }

    /// <summary>
    /// Asks the simulator only; the radio buttons are reset from the simulator's next OnCom.
    /// </summary>
    private void OnTxClick(object sender, RoutedEventArgs e) => _sim?.SetActiveCom(sender == RbCom2 ? 2 : 1);

    private void OnRxClick(object sender, RoutedEventArgs e) =>
        _sim?.SetComRx(sender == ChkRx2 ? 2 : 1, ((CheckBox)sender).IsChecked == true);

    /// <summary>"121.800" → 121800 кГц; «—» → 0.</summary>
    private static int Khz(string mhz) =>
        double.TryParse(mhz, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (int)Math.Round(f * 1000) : 0;

    /// <summary>
    /// Any Active value other than 2 counts as COM1.
    /// </summary>
    private string ActiveMhz => _com.Active == 2 ? _com.Com2 : _com.Com1;
    private int ActiveKhz => Khz(ActiveMhz);

    private void ApplyRadios()
    {
        if (_info == null) return;
        var rx = new List<int>();
        // A receiver turned on with an unparsable frequency adds 0 to the list.
        if (_com.Rx1) rx.Add(Khz(_com.Com1));
        if (_com.Rx2) rx.Add(Khz(_com.Com2));
        _voice.SetRadios(ActiveKhz, rx);
    }

    private void OnReceiving(bool on, string callsign, int khz)
    {
        LblRx.Foreground = on ? Brushes.LimeGreen : Brushes.Gray;
        // Shows COM2 whenever khz differs from COM1's, even if it matches neither radio.
        LblRx.Text = on ? $"RX {callsign} · {(Khz(_com.Com1) == khz ? "COM1" : "COM2")}" : "RX";
    }

    private void OnAtc(AtcInfo a)
    {
        // Updates in place by callsign, so the grid keeps the existing row.
        if (_atc.FirstOrDefault(r => r.Callsign == a.Callsign) is { } row) row.Update(a);
        else _atc.Add(new AtcRow(a));
    }

    private void OnPilot(PilotInfo p)
    {
        if (_traffic.FirstOrDefault(r => r.Callsign == p.Callsign) is { } row) row.Update(p);
        else _traffic.Add(new TrafficRow(p));
        // Позицию несёт только @-строка; у #AP она 0,0.
        if (p.Lat != 0 || p.Lon != 0)
            _sim?.UpdateTraffic(new TrafficState(p.Callsign, p.Lat, p.Lon, p.AltitudeFt, p.Heading,
                p.GroundSpeed, false, ModelMatcher.Match(p.Callsign, p.AircraftType)));
    }

    private void OnRemoved(string callsign)
    {
        // ToList copies the matches first, because removing from an ObservableCollection while
        // enumerating it throws.
        foreach (var r in _atc.Where(r => r.Callsign == callsign).ToList()) _atc.Remove(r);
        foreach (var r in _traffic.Where(r => r.Callsign == callsign).ToList()) _traffic.Remove(r);
        _sim?.RemoveTraffic(callsign);
    }

    private void OnSendClick(object sender, RoutedEventArgs e)
    {
        var text = TbText.Text.Trim();
        var to = TbTo.Text.Trim().ToUpperInvariant();
        if (_info == null || text.Length == 0) return;
        // Text goes privately when an addressee is given, or else to the active COM frequency.
        // With neither, nothing is sent and the box keeps its text.
        if (to.Length > 0) _fsd.SendTextPrivate(to, text);
        else if (ActiveKhz > 0) _fsd.SendTextFreq(ActiveMhz, text);
        else { Log("Нет активной частоты COM"); return; }
        Log($"{_info.Callsign} → {(to.Length > 0 ? to : ActiveMhz)}: {text}");
        TbText.Clear();
    }

    private void OnMetarClick(object sender, RoutedEventArgs e)
    {
        var icao = TbIcao.Text.Trim();
        if (_info != null && icao.Length > 0) _fsd.RequestMetar(icao);
    }

    private void OnPlanClick(object sender, RoutedEventArgs e)
    {
        // Opens pre-filled with the last filed plan, if any.
        var dlg = new FlightPlanWindow(_plan) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        _plan = dlg.Result;
        _fsd.SendFlightPlan(_plan);
        Log($"План полёта подан: {_plan.Dep} → {_plan.Dest}");
    }

    protected override void OnClosed(EventArgs e)
    {
        // Logs out first, while the connection still exists; the guard in Disconnect makes this a
        // no-op when offline.
        Disconnect();
        _ptt.Dispose();
        base.OnClosed(e);
    }
}
