/*
 * Dialog that edits a FlightPlan. An optional initial plan is copied into the controls. OnFile
 * validates the fields, normalises them and packs them into a new FlightPlan in Result before
 * closing with success. Enroute and fuel durations are shown as four-digit HHMM text and parsed
 * back through ParseHhMm.
 */
using System.Windows;

namespace QuavaZo;

public partial class FlightPlanWindow : Window
{
    public FlightPlan? Result { get; private set; }

    public FlightPlanWindow(FlightPlan? initial = null)
    {
        InitializeComponent();
        if (initial != null) Load(initial);
    }

    private void Load(FlightPlan f)
    {
        // Only "V" selects index 1; anything else, including an empty string, selects index 0.
        CbRules.SelectedIndex = f.Rules == "V" ? 1 : 0;
        TbAc.Text = f.Aircraft;
        TbTas.Text = f.Tas.ToString();
        TbDep.Text = f.Dep;
        TbDest.Text = f.Dest;
        TbAltn.Text = f.Alternate;
        TbAlt.Text = f.CruiseAlt;
        TbDepTime.Text = f.DepTime;
        // The values are zero-padded, so 2 h 5 min becomes "0205", the form ParseHhMm reads back.
        TbEnr.Text = $"{f.EnrHrs:00}{f.EnrMin:00}";
        TbFuel.Text = $"{f.FuelHrs:00}{f.FuelMin:00}";
        // A blank route or blank remarks leave the box's current text untouched.
        if (!string.IsNullOrWhiteSpace(f.Route)) TbRoute.Text = f.Route;
        if (!string.IsNullOrWhiteSpace(f.Remarks)) TbRemarks.Text = f.Remarks;
    }

    private void OnFile(object sender, RoutedEventArgs e)
    {
        var dep  = TbDep.Text.Trim().ToUpperInvariant();
        var dest = TbDest.Text.Trim().ToUpperInvariant();
        // Only type, departure and destination are required; the other fields fall back to
        // defaults or empty strings.
        if (dep.Length == 0 || dest.Length == 0 || TbAc.Text.Trim().Length == 0)
        {
            MessageBox.Show("Заполните тип ВС, вылет и назначение.", "План полёта",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var (eh, em) = ParseHhMm(TbEnr.Text);
        var (fh, fm) = ParseHhMm(TbFuel.Text);
        // Rules is taken from the selected item's Tag; a TAS that isn't an integer becomes 450.
        Result = new FlightPlan
        {
            Rules    = (string)((System.Windows.Controls.ComboBoxItem)CbRules.SelectedItem).Tag,
            Aircraft = TbAc.Text.Trim(),
            Tas      = int.TryParse(TbTas.Text.Trim(), out var tas) ? tas : 450,
            Dep = dep, Dest = dest,
            Alternate = TbAltn.Text.Trim().ToUpperInvariant(),
            CruiseAlt = TbAlt.Text.Trim(),
            DepTime  = TbDepTime.Text.Trim(),
            EnrHrs = eh, EnrMin = em, FuelHrs = fh, FuelMin = fm,
            Route = TbRoute.Text.Trim(), Remarks = TbRemarks.Text.Trim(),
        };
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>4-digit string (e.g. "0230") or "2:30" → hours/minutes.</summary>
    private static (int, int) ParseHhMm(string s)
    {
        // Colons are dropped and short input is left-padded, e.g. "2:30" → "230" → "0230" → (2,
        // 30), and "45" → "0045" → (0, 45).
        s = s.Trim().Replace(":", "").PadLeft(4, '0');
        // Longer input keeps only its last four characters, e.g. "12345" → "2345" → (23, 45); a
        // half that doesn't parse gives 0.
        if (s.Length > 4) s = s[^4..];
        return (int.TryParse(s[..2], out var h) ? h : 0,
                int.TryParse(s[2..], out var m) ? m : 0);
    }
}
