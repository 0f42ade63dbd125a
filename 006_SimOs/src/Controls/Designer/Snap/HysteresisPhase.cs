using System.Windows;

namespace SimOs.Controls.Designer.Snap;

/// <summary>
/// Hysteresis state tracked per drag gesture.
/// </summary>
public enum HysteresisPhase
{
    /// <summary>No snap active.</summary>
    Idle,

    /// <summary>Actively snapped to a candidate.</summary>
    Snapped,

    /// <summary>Moving but staying snapped until passing the release threshold.</summary>
    Releasing,
}
