/*
 * Undoable adding and removing of event triggers in a trigger collection, labelled as event
 * animations. Removal takes the caller's index and records in Do whether the trigger was found.
 * Undo then reinserts the trigger at that index or at the end.
 */
using SimOs.Controls.Designer.Services;
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddTriggerAction : IDesignerAction
{
    private readonly EditableEventTrigger _trigger;
    private readonly ObservableCollection<EditableEventTrigger> _triggers;

    public AddTriggerAction(EditableEventTrigger trigger, ObservableCollection<EditableEventTrigger> triggers)
    {
        _trigger = trigger;
        _triggers = triggers;
    }

    public string Label => "Add Event Animation";

    public void Do() => _triggers.Add(_trigger);

    public void Undo() => _triggers.Remove(_trigger);
}

public sealed class RemoveTriggerAction : IDesignerAction
{
    private readonly EditableEventTrigger _trigger;
    private readonly ObservableCollection<EditableEventTrigger> _triggers;
    private readonly int _index;

    public RemoveTriggerAction(EditableEventTrigger trigger, ObservableCollection<EditableEventTrigger> triggers, int index)
    {
        _trigger = trigger;
        _triggers = triggers;
        _index = index;
    }

    /// <summary>
    /// Defaults to true, so Undo reinserts even when Do never ran.
    /// </summary>
    private bool _wasRemoved = true;

    public string Label => "Remove Event Animation";

    public void Do()
    {
        _wasRemoved = _triggers.Remove(_trigger);
    }

    public void Undo()
    {
        if (!_wasRemoved)
        {
            return;
        }

        // For example, index 6 with only 4 triggers left fails the check, and the trigger is
        // appended as the fifth.
        if (_index >= 0 && _index <= _triggers.Count)
        {
            _triggers.Insert(_index, _trigger);
        }
        else
        {
            _triggers.Add(_trigger);
        }
    }
}
