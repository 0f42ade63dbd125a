namespace SimOs.Controls.Designer;

/// <summary>
/// Classifies the physical pointer device that generated a mouse-down event.
/// Determines how pressure and tilt data should be interpreted.
/// </summary>
public enum PointerDeviceKind
{
    /// <summary>Standard mouse — no pressure data.</summary>
    Mouse,

    /// <summary>Stylus pen — provides pressure (0.0–1.0) and tilt angles.</summary>
    Pen,

    /// <summary>Touch digitizer — provides contact area but no pressure.</summary>
    Touch,
}
