/*
 * Edits a shared AppSettings object. The constructor copies current values into the controls, and
 * a capture button arms a one-shot key grab for push-to-talk. OnSave writes the controls back,
 * saves to disk and closes with DialogResult true, while Cancel closes without touching the
 * object.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using QuavaZo.Voice;

namespace QuavaZo
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// ToString supplies the text the combo boxes display for each device.
        /// </summary>
        public sealed record DeviceItem(int Id, string Name)
        {
            public override string ToString() => Name;
        }

        private readonly AppSettings _settings;
        private bool _capturing;
        private int _pttKey;
        private string _pttKeyName;

        public SettingsWindow(AppSettings settings)
        {
            InitializeComponent();
            _settings = settings;
            _pttKey = settings.PttKey;
            LblKey.Text = _pttKeyName = settings.PttKeyName;

            var ins = VoiceClient.InputDevices().Select(d => new DeviceItem(d.Id, d.Name)).ToList();
            var outs = VoiceClient.OutputDevices().Select(d => new DeviceItem(d.Id, d.Name)).ToList();
            CbInput.ItemsSource = ins;
            CbOutput.ItemsSource = outs;
            // A saved device id that is no longer present falls back to the first entry, which is
            // the system default with id -1.
            CbInput.SelectedItem = ins.FirstOrDefault(d => d.Id == settings.InputDevice) ?? ins.FirstOrDefault();
            CbOutput.SelectedItem = outs.FirstOrDefault(d => d.Id == settings.OutputDevice) ?? outs.FirstOrDefault();
            ChkRadio.IsChecked = settings.RadioEffects;
            ChkDemo.IsChecked = settings.DemoMode;
            // Index 1 is X-Plane; any other index maps back to MSFS in OnSave.
            CbSim.SelectedIndex = settings.Sim == SimKind.XPlane ? 1 : 0;
        }

        private void OnCaptureClick(object sender, RoutedEventArgs e)
        {
            // Only sets the flag; the next key press that reaches OnPreviewKeyDown is taken as the
            // new key.
            _capturing = true;
            BtnCapture.Content = "Нажмите…";
            LblKey.Text = "…";
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_capturing) return;
            // With Alt held, or for F10, WPF reports Key.System and puts the real key in
            // SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // The key is kept in the window and written to the settings only by OnSave, so Cancel
            // leaves the old PTT key.
            _pttKey = KeyInterop.VirtualKeyFromKey(key);
            LblKey.Text = _pttKeyName = key.ToString();
            _capturing = false;
            BtnCapture.Content = "Изменить";
            e.Handled = true;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (CbInput.SelectedItem is DeviceItem inDev) _settings.InputDevice = inDev.Id;
            if (CbOutput.SelectedItem is DeviceItem outDev) _settings.OutputDevice = outDev.Id;
            _settings.RadioEffects = ChkRadio.IsChecked == true;
            _settings.DemoMode = ChkDemo.IsChecked == true;
            _settings.Sim = CbSim.SelectedIndex == 1 ? SimKind.XPlane : SimKind.MSFS;
            _settings.PttKey = _pttKey;
            _settings.PttKeyName = _pttKeyName;
            _settings.Save();
            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
