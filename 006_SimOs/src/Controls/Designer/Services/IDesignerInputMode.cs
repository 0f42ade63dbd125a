using System.Windows.Input;

namespace SimOs.Controls.Designer.Services;

/// <summary>
/// Service interface for designer input modes.
/// </summary>
public interface IDesignerInputMode
{
    /// <summary>
    /// Human-readable name for the mode (for debugging and telemetry).
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Default cursor for this mode.
    /// </summary>
    System.Windows.Input.Cursor? DefaultCursor { get; }

    /// <summary>Called when mouse button goes down on the canvas.</summary>
    void OnMouseDown(DesignerMouseEventArgs e);

    /// <summary>Called on mouse move while the mode is active.</summary>
    void OnMouseMove(DesignerMouseEventArgs e);

    /// <summary>Called when a mouse button is released.</summary>
    void OnMouseUp(DesignerMouseEventArgs e);

    /// <summary>Called for keyboard input while this mode is active.</summary>
    void OnKeyDown(KeyEventArgs e);

    /// <summary>Called for keyboard release while this mode is active.</summary>
    void OnKeyUp(KeyEventArgs e);

    /// <summary>Called when this mode becomes the active mode.</summary>
    void Activate(IDesignerServices services);

    /// <summary>Called when this mode is replaced by another mode.</summary>
    void Deactivate();
}
