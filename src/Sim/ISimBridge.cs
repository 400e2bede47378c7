namespace QuavaZo.Sim;

/// <summary>
/// Minimal, dependency-free interface for simulator integration.
/// </summary>
public interface ISimBridge : IDisposable
{
    bool Connected { get; }
    bool TryConnect();
    event Action<OwnPosition>? PositionUpdated;
    event Action<string>? StatusChanged;
    /// <summary>
    /// The raised char is passed as the mode of SendPosition, so it must be a valid mode letter.
    /// </summary>
    event Action<char>? TransponderChanged;  // 'S' or 'N' from the sim panel
    event Action<ComRadios>? ComChanged;     // COM1/COM2 standby+active (MHz)
    void SetTransponder(char mode);
    void SetActiveCom(int index);            // 1 = COM1, 2 = COM2
    void SetComRx(int index, bool enabled);  // 1 = COM1, 2 = COM2 (receive)

    /// <summary>Place a nearby multiplayer aircraft visibly in the sim.</summary>
    void UpdateTraffic(TrafficState t);
    /// <summary>
    /// The callsign must match the one used in UpdateTraffic.
    /// </summary>
    void RemoveTraffic(string callsign);
}
