namespace SimOs.Views.Controls.Device;

/// <summary>
/// A rendered range edge: its offset from the track's left, and whether it is doubled.
/// </summary>
internal readonly record struct AnalogRenderedEdge(double X, bool IsDouble);
