namespace QuavaZo;

/// <summary>Flight-plan fields entered by the pilot.</summary>
public sealed class FlightPlan
{
    /// <summary>
    /// Only "V" is read back as VFR by FlightPlanWindow.Load; any other value shows as IFR.
    /// </summary>
    public string Rules    = "I";     // I or V
    public string Aircraft = "B738";  // ICAO type
    public int Tas = 450;
    public string Dep = "", Dest = "", Alternate = "", CruiseAlt = "35000";
    public string DepTime = "0000";   // HHMM
    /// <summary>
    /// Held as separate hours and minutes; the dialog joins them as HHMM, e.g. 2 and 30 show as
    /// "0230".
    /// </summary>
    public int EnrHrs, EnrMin;        // enroute time
    public int FuelHrs, FuelMin;      // endurance
    public string Route = "", Remarks = "";
}
