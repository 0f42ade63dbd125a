/*
 * Undoable steps that add or remove conditional rule bands and the entries inside a band, with
 * labels taken from the DevToolsStrings resource class. Each add appends on Do and removes the
 * first match on Undo. Each remove stores the index supplied by the caller and notes in Do whether
 * removal happened. On Undo it reinserts at that index when the index still fits, and at the end
 * otherwise.
 */
using SimOs.Controls.Designer.Services;
using SimOs.Core.Dashboard.Editor;
using SimOs.Resources.Strings;
using System.Collections.ObjectModel;

namespace SimOs.Controls.Designer.Actions;

public sealed class AddRuleBandAction : IDesignerAction
{
    private readonly EditableConditionalRuleBand _band;
    private readonly ObservableCollection<EditableConditionalRuleBand> _bands;

    public AddRuleBandAction(EditableConditionalRuleBand band, ObservableCollection<EditableConditionalRuleBand> bands)
    {
        _band = band;
        _bands = bands;
    }

    public string Label => DevToolsStrings.RuleBands_AddBand;

    public void Do() => _bands.Add(_band);

    public void Undo() => _bands.Remove(_band);
}

public sealed class RemoveRuleBandAction : IDesignerAction
{
    private readonly EditableConditionalRuleBand _band;
    private readonly ObservableCollection<EditableConditionalRuleBand> _bands;
    private readonly int _index;

    public RemoveRuleBandAction(EditableConditionalRuleBand band, ObservableCollection<EditableConditionalRuleBand> bands, int index)
    {
        _band = band;
        _bands = bands;
        _index = index;
    }

    /// <summary>
    /// Starts true, so an Undo without a prior Do still reinserts the band.
    /// </summary>
    private bool _wasRemoved = true;

    public string Label => DevToolsStrings.RuleBands_RemoveBand;

    public void Do()
    {
        // False here means the band was not in the collection, and Undo then leaves the collection
        // untouched.
        _wasRemoved = _bands.Remove(_band);
    }

    public void Undo()
    {
        if (!_wasRemoved)
        {
            return;
        }

        // Count itself is a valid insert position: index 3 into 3 bands places the band last.
        if (_index >= 0 && _index <= _bands.Count)
        {
            _bands.Insert(_index, _band);
        }
        else
        {
            _bands.Add(_band);
        }
    }
}

public sealed class AddRuleBandEntryAction : IDesignerAction
{
    private readonly EditableConditionalRuleBandEntry _entry;
    private readonly ObservableCollection<EditableConditionalRuleBandEntry> _entries;

    public AddRuleBandEntryAction(EditableConditionalRuleBandEntry entry, ObservableCollection<EditableConditionalRuleBandEntry> entries)
    {
        _entry = entry;
        _entries = entries;
    }

    public string Label => DevToolsStrings.RuleBands_AddEntry;

    public void Do() => _entries.Add(_entry);

    public void Undo() => _entries.Remove(_entry);
}

public sealed class RemoveRuleBandEntryAction : IDesignerAction
{
    private readonly EditableConditionalRuleBandEntry _entry;
    private readonly ObservableCollection<EditableConditionalRuleBandEntry> _entries;
    private readonly int _index;

    public RemoveRuleBandEntryAction(EditableConditionalRuleBandEntry entry, ObservableCollection<EditableConditionalRuleBandEntry> entries, int index)
    {
        _entry = entry;
        _entries = entries;
        _index = index;
    }

    /// <summary>
    /// Same role as the band flag: Do sets it and Undo reads it.
    /// </summary>
    private bool _wasRemoved = true;

    public string Label => DevToolsStrings.RuleBands_RemoveEntry;

    public void Do()
    {
        _wasRemoved = _entries.Remove(_entry);
    }

    public void Undo()
    {
        if (!_wasRemoved)
        {
            return;
        }

        // The bounds check mirrors the band case; a negative index also falls through to
        // appending.
        if (_index >= 0 && _index <= _entries.Count)
        {
            _entries.Insert(_index, _entry);
        }
        else
        {
            _entries.Add(_entry);
        }
    }
}
