namespace QuavaZo;

/// <summary>Which simulator we're talking to.</summary>
public enum SimKind { MSFS, XPlane }
