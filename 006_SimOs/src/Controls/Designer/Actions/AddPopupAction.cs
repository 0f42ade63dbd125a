/*
 * Undoable step that appends one popup definition to a shared popup collection on Do and takes it
 * out on Undo, naming the popup in its label.
 */
using System.Collections.ObjectModel;

using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddPopupAction : IDesignerAction
{
    private readonly EditablePopupDefinition _popup;
    private readonly ObservableCollection<EditablePopupDefinition> _popups;

    public AddPopupAction(EditablePopupDefinition popup,
                          ObservableCollection<EditablePopupDefinition> popups)
    {
        _popup = popup;
        _popups = popups;
    }

    public string Label => $"Add Popup \"{_popup.Name}\"";

    public void Do() => _popups.Add(_popup);

    /// <summary>
    /// Remove takes out the first matching reference, wherever it sits by then.
    /// </summary>
    public void Undo() => _popups.Remove(_popup);
}
