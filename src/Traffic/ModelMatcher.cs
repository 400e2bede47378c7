namespace QuavaZo.Traffic;

/// <summary>
/// Derives model matching parameters (TypeIcao + Airline) from a SimConnect
/// aircraft (callsign, ATC type). SimConnect provides neither airframe family
/// nor registration, so the key is coarse: exact airline+type match wins,
/// type+wildcard fallback for everything else (helicopters, endless traffic).
/// </summary>
public readonly record struct ModelMatch(string TypeIcao, string Airline, string ModelKey);

public static class ModelMatcher
{
    public const string DefaultType = "A320";

    /// <summary>callsign ("TRA311", "DLH123"), aircraftType (ATC type, e.g. "B738", "H60").</summary>
    public static ModelMatch Match(string callsign, string aircraftType)
    {
        string type = NormalizeType(aircraftType);
        string airline = AirlineFromCallsign(callsign);
        // Key without airline is the bare type, e.g. "H60" vs "B738.RYR"; this makes the type-only
        // wildcard fallback key.
        string key = airline.Length > 0 ? type + "." + airline : type;
        return new ModelMatch(type, airline, key);
    }

    private static string NormalizeType(string? t)
    {
        // Null and whitespace become "", which then falls to DefaultType.
        t = (t ?? "").Trim().ToUpperInvariant();
        // ICAO type designators are 2-4 alphanumeric chars; anything else -> default.
        return t.Length is >= 2 and <= 4 ? t : DefaultType;
    }

    /// <summary>3-letter ICAO airline prefix from a callsign ("RYR123" -> "RYR"), or "" if not derivable.</summary>
    public static string AirlineFromCallsign(string? cs)
    {
        cs = (cs ?? "").Trim().ToUpperInvariant();
        // Three letters plus at least one digit are needed, so callsigns shorter than four
        // characters never yield an airline.
        if (cs.Length < 4)
        {
            return "";
        }

        for (int i = 0; i < 3; i++)
        {
            if (cs[i] is < 'A' or > 'Z')
            {
                return "";
            }
        }

        // The fourth character must be a digit, so "DLH123" gives "DLH" but "N123AB" or "DLHX12"
        // give "", and the key falls back to type only.
        return char.IsDigit(cs[3]) ? cs[..3] : "";
    }
}
