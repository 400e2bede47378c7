namespace QuavaZo.Sim;

/// <summary>Two-radio snapshot.</summary>
public readonly record struct ComRadios(
    string Com1,   // e.g. "121.900"
    string Com2,
    int Active,    // 1 or 2
    bool Rx1,      // COM1 receiving
    bool Rx2);     // COM2 receiving
