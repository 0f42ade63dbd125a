using SimOs.Core.Dashboard.Models;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

/// <summary>
/// Undoable edit of the dashboard's column/row track counts. The caller supplies a
/// callback that applies a grid definition; redo applies the after-state and undo the
/// before-state.
/// </summary>
public sealed class EditGridTracksAction : IDesignerAction
{
    private readonly Action<DashboardGridDefinition> _apply;
    private readonly DashboardGridDefinition _before;
    private readonly DashboardGridDefinition _after;

    /// <summary>
    /// The label is caller-supplied so one action type can describe column and row edits
    /// differently.
    /// </summary>
    public EditGridTracksAction(string label, Action<DashboardGridDefinition> apply,
        DashboardGridDefinition before, DashboardGridDefinition after)
    {
        Label = label;
        _apply = apply;
        _before = before;
        _after = after;
    }

    public string Label { get; }

    /// <summary>
    /// Both directions go through the same callback, so any validation or relayout lives in the
    /// caller.
    /// </summary>
    public void Do() => _apply(_after);

    public void Undo() => _apply(_before);
}
