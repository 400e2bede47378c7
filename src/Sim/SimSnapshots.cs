namespace QuavaZo.Sim;

/// <summary>Own aircraft position/attitude snapshot from SimConnect.</summary>
public readonly record struct OwnPosition(
    double Lat,
    double Lon,
    int AltitudeFt,
    int GroundSpeed,  // kt
    double Heading,   // true heading, deg
    double Pitch,     // deg
    double Bank,      // deg
    bool OnGround);

/// <summary>One nearby simulated aircraft from SimConnect.</summary>
public readonly record struct TrafficState(
    string Callsign,
    double Lat,
    double Lon,
    int AltitudeFt,
    double Heading,   // true heading, deg
    int GroundSpeed,  // kt
    bool OnGround,
    QuavaZo.Traffic.ModelMatch Model);
