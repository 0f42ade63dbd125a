/*
 * Undoable move of a popup definition: it holds the old and new X and Y offsets and writes one
 * pair or the other onto the popup, with the popup's name in the label.
 */
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Actions;

public sealed class MovePopupAction : IDesignerAction
{
    private readonly EditablePopupDefinition _popup;
    private readonly double _oldX;
    private readonly double _oldY;
    private readonly double _newX;
    private readonly double _newY;

    public MovePopupAction(EditablePopupDefinition popup, double oldX, double oldY, double newX, double newY)
    {
        _popup = popup;
        _oldX = oldX;
        _oldY = oldY;
        _newX = newX;
        _newY = newY;
    }

    public string Label => $"Move Popup \"{_popup.Name}\"";

    public void Do()
    {
        // X and Y are always written as a pair.
        _popup.OffsetX = _newX;
        _popup.OffsetY = _newY;
    }

    public void Undo()
    {
        _popup.OffsetX = _oldX;
        _popup.OffsetY = _oldY;
    }
}
