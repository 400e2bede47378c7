/*
 * Dialog that collects callsign, ID, password and name, checks that the required ones are filled,
 * and exposes a ConnectInfo through Result when OK succeeds. When given settings with
 * SaveCredentials set, it prefills the boxes. On OK it either stores the entered values in those
 * settings or clears them, then saves the settings before closing with success.
 */
using System.Windows;

namespace QuavaZo;

public partial class ConnectWindow : Window
{
    private readonly AppSettings? _settings;

    public ConnectInfo? Result { get; private set; }

    public ConnectWindow(AppSettings? settings = null)
    {
        InitializeComponent();
        _settings = settings;
        if (settings != null && settings.SaveCredentials)
        {
            // Callsign and name are copied only when non-empty, so otherwise the boxes keep their
            // initial text; CID and password are copied as they are.
            if (settings.SavedCallsign.Length > 0) TbCallsign.Text = settings.SavedCallsign;
            TbCid.Text = settings.SavedCid;
            TbPass.Password = settings.SavedPassword;
            if (settings.SavedName.Length > 0) TbName.Text = settings.SavedName;
            ChkSave.IsChecked = true;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var callsign = TbCallsign.Text.Trim();
        var cid = TbCid.Text.Trim();
        if (callsign.Length == 0 || cid.Length == 0 || TbPass.Password.Length == 0)
        {
            MessageBox.Show("Заполните позывной, ID и пароль.", "QuavaZo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Server, port and the observer flag come from fixed values and the checkbox; the four
        // flight fields stay empty here.
        Result = new ConnectInfo(callsign, cid, TbPass.Password, TbName.Text.Trim(),
            "fsd.example", Fsd.FsdClient.DefaultPort, ChkObserver.IsChecked == true, "", "", "", "");

        if (_settings != null)
        {
            _settings.SaveCredentials = ChkSave.IsChecked == true;
            if (_settings.SaveCredentials)
            {
                _settings.SavedCallsign = callsign;
                _settings.SavedCid = cid;
                _settings.SavedPassword = TbPass.Password;
                _settings.SavedName = TbName.Text.Trim();
            }
            else
            {
                // Unchecking save wipes all four stored values before Save, so nothing from an
                // earlier session remains.
                _settings.SavedCid = _settings.SavedPassword = _settings.SavedCallsign = _settings.SavedName = "";
            }
            _settings.Save();
        }
        // Result is set only on this path, so it stays null after cancel or failed validation.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
