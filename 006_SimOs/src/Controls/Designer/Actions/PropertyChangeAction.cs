/*
 * Generic undoable change of one value through a caller-supplied setter: Do passes the new value,
 * Undo passes the old one, and the label is whatever the caller gave.
 */
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

public sealed class PropertyChangeAction<T> : IDesignerAction
{
    private readonly Action<T> _setter;
    private readonly T _oldValue;
    private readonly T _newValue;
    private readonly string _label;

    public PropertyChangeAction(Action<T> setter, T oldValue, T newValue, string label)
    {
        _setter = setter;
        _oldValue = oldValue;
        _newValue = newValue;
        _label = label;
    }

    public string Label => _label;

    public void Do() => _setter(_newValue);

    public void Undo() => _setter(_oldValue);
}
