/*
 * Undoable resize of a popup definition that stores the old and new width and height and assigns
 * one pair or the other on Do and Undo.
 */
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Actions;

public sealed class ResizePopupAction : IDesignerAction
{
    private readonly EditablePopupDefinition _popup;
    private readonly double _oldWidth;
    private readonly double _oldHeight;
    private readonly double _newWidth;
    private readonly double _newHeight;

    public ResizePopupAction(EditablePopupDefinition popup, double oldWidth, double oldHeight, double newWidth, double newHeight)
    {
        _popup = popup;
        _oldWidth = oldWidth;
        _oldHeight = oldHeight;
        _newWidth = newWidth;
        _newHeight = newHeight;
    }

    public string Label => $"Resize Popup \"{_popup.Name}\"";

    public void Do()
    {
        // Width and height change together; for example, 300 by 200 resized to 400 by 250 returns
        // to 300 by 200 on Undo.
        _popup.Width = _newWidth;
        _popup.Height = _newHeight;
    }

    public void Undo()
    {
        _popup.Width = _oldWidth;
        _popup.Height = _oldHeight;
    }
}
