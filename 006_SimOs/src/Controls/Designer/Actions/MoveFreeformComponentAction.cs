using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

/// <summary>
/// Undoable move of a free-form component — sets its 0..1 normalized origin. Caller
/// passes both old and new values so this action handles drag-start/drag-end capture
/// without depending on when the action is constructed.
/// </summary>
public sealed class MoveFreeformComponentAction : IDesignerAction
{
    private readonly EditableComponentDefinition _component;
    private readonly double _oldX;
    private readonly double _oldY;
    private readonly double _newX;
    private readonly double _newY;

    public MoveFreeformComponentAction(
        EditableComponentDefinition component,
        double oldX, double oldY,
        double newX, double newY)
    {
        _component = component;
        _oldX = oldX;
        _oldY = oldY;
        _newX = newX;
        _newY = newY;
    }

    public string Label => "Move Freeform Component";

    /// <summary>
    /// X is applied before Y, so a listener on X alone sees a half-moved origin.
    /// </summary>
    public void Do()
    {
        _component.NormalizedX = _newX;
        _component.NormalizedY = _newY;
    }

    public void Undo()
    {
        _component.NormalizedX = _oldX;
        _component.NormalizedY = _oldY;
    }
}

/// <summary>
/// Undoable resize of a free-form component — sets its 0..1 normalized width + height.
/// </summary>
public sealed class ResizeFreeformComponentAction : IDesignerAction
{
    /// <summary>
    /// Values are fractions of the container, so 0.25 width is a quarter of its width whatever the
    /// pixel size.
    /// </summary>
    private readonly EditableComponentDefinition _component;
    private readonly double _oldWidth;
    private readonly double _oldHeight;
    private readonly double _newWidth;
    private readonly double _newHeight;

    public ResizeFreeformComponentAction(
        EditableComponentDefinition component,
        double oldWidth, double oldHeight,
        double newWidth, double newHeight)
    {
        _component = component;
        _oldWidth = oldWidth;
        _oldHeight = oldHeight;
        _newWidth = newWidth;
        _newHeight = newHeight;
    }

    public string Label => "Resize Freeform Component";

    /// <summary>
    /// Width is set before Height, so a listener may see one dimension updated and the other still
    /// old.
    /// </summary>
    public void Do()
    {
        _component.NormalizedWidth = _newWidth;
        _component.NormalizedHeight = _newHeight;
    }

    public void Undo()
    {
        _component.NormalizedWidth = _oldWidth;
        _component.NormalizedHeight = _oldHeight;
    }
}
