using SimOs.Core.Dashboard.Models;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

/// <summary>
/// A whole-layout mutation expressed as a snapshot pair. The caller supplies the layout
/// in its before-state, sets the after-state through <see cref="SetAfterLayout"/> once the
/// mutation has been applied, and supplies a restore callback. <see cref="Do"/> restores
/// the after-state when one has been set; <see cref="Undo"/> restores the before-state.
/// </summary>
public sealed class DashboardLayoutSnapshotAction : IDesignerAction
{
    private readonly Action<DashboardLayout> _restore;
    private readonly DashboardLayout _beforeLayout;
    /// <summary>
    /// Null until SetAfterLayout runs; while null, Do does nothing.
    /// </summary>
    private DashboardLayout? _afterLayout;

    public DashboardLayoutSnapshotAction(
        string label, DashboardLayout beforeLayout, Action<DashboardLayout> restore)
    {
        Label = label;
        _beforeLayout = beforeLayout;
        _restore = restore;
    }

    public string Label { get; }

    /// <summary>
    /// Call after the mutation is applied; the first Do when pushed onto the stack can then be a
    /// no-op if the after-state is still unset.
    /// </summary>
    public void SetAfterLayout(DashboardLayout afterLayout) => _afterLayout = afterLayout;

    public void Do()
    {
        if (_afterLayout is not null)
            _restore(_afterLayout);
    }

    /// <summary>
    /// Undo never depends on the after-state being set.
    /// </summary>
    public void Undo() => _restore(_beforeLayout);
}
