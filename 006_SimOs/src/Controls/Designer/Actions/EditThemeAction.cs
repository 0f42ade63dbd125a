/*
 * Undo and redo copy every listed field from a DashboardTheme snapshot onto the live editable
 * theme, passing each stored colour through ToMediaColor before it is assigned. Both directions
 * use the same private routine and differ only in which snapshot they pass.
 */
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Led.Gradient;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer.Actions;

/// <summary>
/// Undoable edit of the active dashboard theme. The action holds the old theme and the new theme
/// snapshots and re-applies one of them via <see cref="EditableDashboardTheme"/>'s property setters
/// on undo/redo.
/// </summary>
public sealed class EditThemeAction : IDesignerAction
{
    private readonly EditableDashboardTheme _theme;
    private readonly DashboardTheme _oldSnapshot;
    private readonly DashboardTheme _newSnapshot;

    public EditThemeAction(EditableDashboardTheme theme, DashboardTheme oldSnapshot, DashboardTheme newSnapshot)
    {
        _theme = theme;
        _oldSnapshot = oldSnapshot;
        _newSnapshot = newSnapshot;
    }

    public string Label => "Edit Theme";

    public void Do() => ApplySnapshot(_newSnapshot);

    public void Undo() => ApplySnapshot(_oldSnapshot);

    /// <summary>
    /// Every field is written even if it has not changed, so the result does not depend on the
    /// theme's current values. A property not assigned below keeps whatever value it already has.
    /// </summary>
    private void ApplySnapshot(DashboardTheme snapshot)
    {
        // Id and Name are copied as they are; only the colour properties go through ToMediaColor.
        _theme.Id = snapshot.Id;
        _theme.Name = snapshot.Name;
        // The setters run directly, with no SuppressRecording scope like the one the layer actions
        // use.
        _theme.BackgroundColor = snapshot.BackgroundColor.ToMediaColor();
        _theme.PodBackgroundColor = snapshot.PodBackgroundColor.ToMediaColor();
        _theme.PanelBackgroundColor = snapshot.PanelBackgroundColor.ToMediaColor();
        _theme.RaisedBackgroundColor = snapshot.RaisedBackgroundColor.ToMediaColor();
        _theme.HoverBackgroundColor = snapshot.HoverBackgroundColor.ToMediaColor();
        _theme.SurfaceOverlayColor = snapshot.SurfaceOverlayColor.ToMediaColor();
        _theme.PillOverlayColor = snapshot.PillOverlayColor.ToMediaColor();
        _theme.HairlineOverlayColor = snapshot.HairlineOverlayColor.ToMediaColor();
        _theme.SeparatorOverlayColor = snapshot.SeparatorOverlayColor.ToMediaColor();
        _theme.ForegroundColor = snapshot.ForegroundColor.ToMediaColor();
        _theme.AccentColor = snapshot.AccentColor.ToMediaColor();
        _theme.LabelColor = snapshot.LabelColor.ToMediaColor();
        _theme.PositiveColor = snapshot.PositiveColor.ToMediaColor();
        _theme.NegativeColor = snapshot.NegativeColor.ToMediaColor();
        _theme.WarningColor = snapshot.WarningColor.ToMediaColor();
        _theme.DangerColor = snapshot.DangerColor.ToMediaColor();
        _theme.ThrottleColor = snapshot.ThrottleColor.ToMediaColor();
        _theme.BrakeColor = snapshot.BrakeColor.ToMediaColor();
        _theme.ClutchColor = snapshot.ClutchColor.ToMediaColor();
    }
}
