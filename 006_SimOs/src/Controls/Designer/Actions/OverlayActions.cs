/*
 * Overlay edits as reversible actions: adding an overlay to an ObservableCollection or removing
 * it, and setting its offset or size from old/new pairs captured by the caller. Remove records the
 * overlay's index when Do runs, so Undo can put it back in the same place.
 */
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddOverlayAction : IDesignerAction
{
    private readonly EditableOverlayDefinition _overlay;
    private readonly ObservableCollection<EditableOverlayDefinition> _overlays;

    public AddOverlayAction(EditableOverlayDefinition overlay, ObservableCollection<EditableOverlayDefinition> overlays)
    {
        _overlay = overlay;
        _overlays = overlays;
    }

    /// <summary>
    /// Each label here reads the overlay's Name when the label is requested, not when the action is
    /// built.
    /// </summary>
    public string Label => $"Add Overlay \"{_overlay.Name}\"";

    public void Do() => _overlays.Add(_overlay);
    public void Undo() => _overlays.Remove(_overlay);
}

public sealed class RemoveOverlayAction : IDesignerAction
{
    private readonly EditableOverlayDefinition _overlay;
    private readonly ObservableCollection<EditableOverlayDefinition> _overlays;
    private int _index;

    public RemoveOverlayAction(EditableOverlayDefinition overlay, ObservableCollection<EditableOverlayDefinition> overlays)
    {
        _overlay = overlay;
        _overlays = overlays;
        _index = overlays.IndexOf(overlay);
    }

    public string Label => $"Remove Overlay \"{_overlay.Name}\"";

    public void Do()
    {
        // The index is re-read on every Do and replaces the constructor's value, since the overlay
        // may sit at another position by the time the action is redone.
        _index = _overlays.IndexOf(_overlay);
        if (_index >= 0) _overlays.RemoveAt(_index);
    }

    public void Undo()
    {
        // When Do found nothing (-1), Undo inserts nothing.
        if (_index >= 0) _overlays.Insert(_index, _overlay);
    }
}

public sealed class MoveOverlayAction : IDesignerAction
{
    private readonly EditableOverlayDefinition _overlay;
    private readonly double _oldX;
    private readonly double _oldY;
    private readonly double _newX;
    private readonly double _newY;

    public MoveOverlayAction(EditableOverlayDefinition overlay, double oldX, double oldY, double newX, double newY)
    {
        _overlay = overlay;
        _oldX = oldX;
        _oldY = oldY;
        _newX = newX;
        _newY = newY;
    }

    public string Label => $"Move Overlay \"{_overlay.Name}\"";

    public void Do()
    {
        // OffsetX and OffsetY are set from the stored doubles exactly as passed; nothing here
        // clamps or rounds them.
        _overlay.OffsetX = _newX;
        _overlay.OffsetY = _newY;
    }

    public void Undo()
    {
        _overlay.OffsetX = _oldX;
        _overlay.OffsetY = _oldY;
    }
}

public sealed class ResizeOverlayAction : IDesignerAction
{
    private readonly EditableOverlayDefinition _overlay;
    private readonly double _oldWidth;
    private readonly double _oldHeight;
    private readonly double _newWidth;
    private readonly double _newHeight;

    public ResizeOverlayAction(EditableOverlayDefinition overlay, double oldWidth, double oldHeight, double newWidth, double newHeight)
    {
        _overlay = overlay;
        _oldWidth = oldWidth;
        _oldHeight = oldHeight;
        _newWidth = newWidth;
        _newHeight = newHeight;
    }

    public string Label => $"Resize Overlay \"{_overlay.Name}\"";

    public void Do()
    {
        // Width and Height take the caller's values directly, so Undo restores exactly the
        // dimensions given at construction.
        _overlay.Width = _newWidth;
        _overlay.Height = _newHeight;
    }

    public void Undo()
    {
        _overlay.Width = _oldWidth;
        _overlay.Height = _oldHeight;
    }
}
