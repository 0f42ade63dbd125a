/*
 * Undoable adding and removing of a conditional rule in a rule collection. Removal keeps a
 * caller-given index and whether Do actually removed the rule, so Undo either restores it there or
 * does nothing.
 */
using SimOs.Controls.Designer.Services;
using System.Collections.ObjectModel;
using SimOs.Core.Dashboard.Editor;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddRuleAction : IDesignerAction
{
    private readonly EditableConditionalRule _rule;
    private readonly ObservableCollection<EditableConditionalRule> _rules;

    public AddRuleAction(EditableConditionalRule rule, ObservableCollection<EditableConditionalRule> rules)
    {
        _rule = rule;
        _rules = rules;
    }

    public string Label => "Add Conditional Rule";

    public void Do() => _rules.Add(_rule);

    public void Undo() => _rules.Remove(_rule);
}

public sealed class RemoveRuleAction : IDesignerAction
{
    private readonly EditableConditionalRule _rule;
    private readonly ObservableCollection<EditableConditionalRule> _rules;
    private readonly int _index;

    public RemoveRuleAction(EditableConditionalRule rule, ObservableCollection<EditableConditionalRule> rules, int index)
    {
        _rule = rule;
        _rules = rules;
        _index = index;
    }

    private bool _wasRemoved = true;

    public string Label => "Remove Conditional Rule";

    public void Do()
    {
        // Remove returns false when the rule is absent, which turns the later Undo into a no-op.
        _wasRemoved = _rules.Remove(_rule);
    }

    public void Undo()
    {
        if (!_wasRemoved)
        {
            return;
        }

        // An index past the current end falls back to appending; for example, index 4 with 2 rules
        // left adds the rule as the third.
        if (_index >= 0 && _index <= _rules.Count)
        {
            _rules.Insert(_index, _rule);
        }
        else
        {
            _rules.Add(_rule);
        }
    }
}
