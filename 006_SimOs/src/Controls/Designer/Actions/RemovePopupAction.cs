/*
 * Undoable removal of a popup from a shared collection that remembers the popup's position so Undo
 * can put it back in place.
 */
using System.Collections.ObjectModel;

using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Actions;

public sealed class RemovePopupAction : IDesignerAction
{
    private readonly EditablePopupDefinition _popup;
    private readonly ObservableCollection<EditablePopupDefinition> _popups;
    private int _index;

    public RemovePopupAction(EditablePopupDefinition popup,
                             ObservableCollection<EditablePopupDefinition> popups)
    {
        _popup = popup;
        _popups = popups;
        _index = popups.IndexOf(popup);
    }

    public string Label => $"Remove Popup \"{_popup.Name}\"";

    public void Do()
    {
        // The index is looked up again on each Do, since the list may have shifted after
        // construction; a missing popup leaves -1 and makes Undo skip.
        _index = _popups.IndexOf(_popup);
        if (_index >= 0)
            _popups.RemoveAt(_index);
    }

    public void Undo()
    {
        if (_index >= 0)
            _popups.Insert(_index, _popup);
    }
}
