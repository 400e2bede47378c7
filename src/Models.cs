/*
 * View-model rows for the ATC and traffic tables that raise change notifications, so a row can be
 * updated in place from a fresh AtcInfo or PilotInfo while its callsign stays fixed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Fsd = QuavaZo.Fsd;

namespace QuavaZo
{
    // База INotifyPropertyChanged.
    public abstract class NotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call Raise() with no
        /// argument.
        /// </summary>
        protected void Raise([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    // Строка ATC-таблицы; обновляет частоту без пересоздания.
    public sealed class AtcRow : NotifyBase
    {
        public string Callsign { get; }
        private string _facility = "", _frequency = "";
        public string Facility { get => _facility; private set { _facility = value; Raise(); } }
        public string Frequency { get => _frequency; private set { _frequency = value; Raise(); } }

        public AtcRow(Fsd.AtcInfo a) { Callsign = a.Callsign; Update(a); }
        public void Update(Fsd.AtcInfo a)
        {
            Facility = a.Facility;
            // An update with an empty frequency keeps the last known one.
            if (!string.IsNullOrEmpty(a.Frequency)) Frequency = a.Frequency;
        }
    }

    // Строка таблицы трафика.
    public sealed class TrafficRow : NotifyBase
    {
        public string Callsign { get; }
        private string _info = "";
        public string Info { get => _info; private set { _info = value; Raise(); } }

        public TrafficRow(Fsd.PilotInfo p) { Callsign = p.Callsign; Update(p); }
        public void Update(Fsd.PilotInfo p)
        {
            // Feet are divided by 100 and padded to three digits: 35000 gives FL350 and 4500 gives
            // FL045, while zero or a negative altitude shows a dash.
            var alt = p.AltitudeFt > 0 ? $"FL{p.AltitudeFt / 100:000}" : "—";
            Info = $"{alt} · {p.GroundSpeed} kt";
        }
    }
}
