using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Led.Presets;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led;

/// <summary>One stop of the sidebar's gradient editor: its role label, color, position along the
/// strip axis (0..1, also exposed as a percent), the percent range it may move within, and whether
/// it is the selected stop.</summary>
public sealed partial class LedSidebarGradientStopViewModel : ObservableObject
{
    public LedSidebarGradientStopViewModel(LedSidebarGradientStopRole role, double position, System.Windows.Media.Color color)
    {
        Role = role;
        Position = position;
        Color = color;
        // The stop starts with an upper bound of 100 percent. The owning editor narrows the bounds
        // to its neighbours.
        MaxPercent = 100;
        // Any role other than Start or Middle gets the End label.
        Label = role switch
        {
            LedSidebarGradientStopRole.Start => LedWorkspaceStrings.Sidebar_Gradient_Stop_Start,
            LedSidebarGradientStopRole.Middle => LedWorkspaceStrings.Sidebar_Gradient_Stop_Middle,
            _ => LedWorkspaceStrings.Sidebar_Gradient_Stop_End,
        };
    }

    public LedSidebarGradientStopRole Role { get; }
    public string Label { get; }

    // Role-aware automation names so a screen reader (and UITest) can tell the
    // chips apart without relying on position alone.
    public string ChipAutomationName => Format(LedWorkspaceStrings.Sidebar_Gradient_StopChip_AutomationNameFormat);
    public string ColorAutomationName => Format(LedWorkspaceStrings.Sidebar_Gradient_StopColor_AutomationNameFormat);
    public string PercentAutomationName => Format(LedWorkspaceStrings.Sidebar_Gradient_StopPercent_AutomationNameFormat);

    [ObservableProperty]
    private System.Windows.Media.Color color;

    /// <summary>0..1 along the strip axis — the same unit as the model's own gradient stop
    /// position.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Percent))]
    private double position;

    public double Percent
    {
        get => Position * 100;
        // Percent has no backing field, so setting it writes Position, and change notification for
        // Percent comes through Position. 50 gives 0.5.
        set => Position = value / 100;
    }

    /// <summary>The chip's valid percent range, so a stop can never slide past its neighbour.
    /// internal set — only the owning editor recomputes these, not a consumer.</summary>
    [ObservableProperty]
    public partial double MinPercent { get; internal set; }

    [ObservableProperty]
    public partial double MaxPercent { get; internal set; }

    [ObservableProperty]
    private bool isSelected;

    public IDictionary<string, JsonElement> ExtensionData { get; set; }

    /// <summary>
    /// ExtensionData is passed through unchanged, so fields the sidebar doesn't edit are kept when
    /// the stop is written back.
    /// </summary>
    public SimOs.Core.Led.Gradient.GradientStop ToModel() => new(Position, Color.ToArgbColor()) { ExtensionData = ExtensionData };

    /// <summary>
    /// Label is the only format argument, so each automation-name format's {0} receives the role
    /// label.
    /// </summary>
    private string Format(string format) => string.Format(System.Globalization.CultureInfo.CurrentCulture, format, Label);
}

/// <summary>One row of the sidebar's Presets list — the display wrapper around an immutable
/// <see cref="SimOs.Core.Led.Presets.LedSidebarPreset"/>. Loading, sharing, renaming and deleting
/// its entry route through the owning
/// <see cref="SimOs.ViewModels.Led.LedSidebarPresetsViewModel"/>; this type only holds its own
/// display state (a preview swatch, and an in-place rename row while
/// [IsRenaming] is on).</summary>
public sealed partial class LedSidebarPresetItemViewModel : ObservableObject
{
    private readonly LedSidebarPresetsViewModel _owner;

    internal LedSidebarPresetItemViewModel(LedSidebarPresetsViewModel owner, LedSidebarPreset preset, bool isBuiltIn = false)
    {
        _owner = owner;
        Preset = preset;
        IsBuiltIn = isBuiltIn;
        Swatch = CreateSwatch(preset);
    }

    internal static string FormatHex(RgbColor color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    public LedSidebarPreset Preset { get; }
    public string Name => Preset.Name;

    /// <summary>True for a built-in default preset — built-ins remain loadable, but can never be
    /// renamed or deleted.</summary>
    public bool IsBuiltIn { get; }

    /// <summary>Frozen preview brush for this preset — a solid brush for a Solid preset, a linear
    /// gradient brush through all its stops along the preset's own direction for a Gradient one.
    /// Built once at construction.</summary>
    public Brush Swatch { get; }

    /// <summary>True swaps this row's read-only <see cref="Name"/> display for an in-place editable
    /// textbox seeded from <see cref="EditName"/> (Enter/focus-loss commits through the owner's
    /// rename, Escape reverts back to display mode).</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenameCommand))]
    private bool isRenaming;

    /// <summary>The inline rename textbox's own draft text (seeded on entering rename mode) — only
    /// ever read back by <see cref="CommitRename"/>; a stray keystroke never reaches
    /// <see cref="Preset"/>/name storage directly (only an actual commit does).</summary>
    [ObservableProperty]
    private string editName = string.Empty;

    // Direct button per row (each row owns its own Load command — never the singular Editor's
    // Load, which would target the wrong entry when several rows exist).
    [RelayCommand]
    private void Load() => _owner.LoadPreset(this);

    [RelayCommand(CanExecute = nameof(CanShare))]
    private Task Share() => _owner.SharePresetAsync(this);

    /// <summary>
    /// Sharing availability is read from the owner, so the UI only updates when this command's
    /// CanExecuteChanged is raised.
    /// </summary>
    private bool CanShare() => _owner.CanShare;

    [RelayCommand(CanExecute = nameof(CanRename))]
    private void Rename()
    {
        // The draft is re-seeded from the stored name each time, so text left over from a
        // cancelled rename never carries into the next one.
        EditName = Preset.Name;
        IsRenaming = true;
    }

    /// <summary>
    /// Blocking while already renaming stops a second click from overwriting the draft the user is
    /// typing.
    /// </summary>
    private bool CanRename() => !IsBuiltIn && !IsRenaming;

    /// <summary>Enter / focus-loss on the rename textbox commits the draft; a no-op whenever rename
    /// isn't actually open (a stray event from a row mid-teardown never renames anything).</summary>
    [RelayCommand]
    private void CommitRename()
    {
        // This guard lets Enter and the focus loss that follows it both call commit while the
        // preset is renamed only once.
        if (!IsRenaming)
        {
            return;
        }

        // Rename mode is closed before the owner is called, so a second commit raised during the
        // owner's call returns early at the check above.
        IsRenaming = false;
        _owner.RenamePreset(this, EditName);
    }

    /// <summary>Escape reverts without renaming.</summary>
    [RelayCommand]
    private void CancelRename() => IsRenaming = false;

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void Delete() => _owner.DeletePreset(this);

    private bool CanDelete() => !IsBuiltIn;

    internal static (System.Windows.Point start, System.Windows.Point end) SwatchAxis(GradientDirection direction, double customAngleDegrees)
    {
        switch (direction)
        {
            case GradientDirection.RightToLeft:
                return (new System.Windows.Point(1, 0), new System.Windows.Point(0, 0));
            case GradientDirection.TopToBottom:
                return (new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
            case GradientDirection.BottomToTop:
                return (new System.Windows.Point(0, 1), new System.Windows.Point(0, 0));
            case GradientDirection.DiagonalTlBr:
                return (new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
            case GradientDirection.DiagonalTrBl:
                return (new System.Windows.Point(1, 0), new System.Windows.Point(0, 1));
            case GradientDirection.DiagonalBlTr:
                return (new System.Windows.Point(0, 1), new System.Windows.Point(1, 0));
            case GradientDirection.DiagonalBrTl:
                return (new System.Windows.Point(1, 1), new System.Windows.Point(0, 0));
            case GradientDirection.Custom:
                return CustomAxis(customAngleDegrees);
            default:
                // Any direction not matched above, such as left-to-right, uses the horizontal
                // (0,0)→(1,0) axis.
                return (new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
        }
    }

    // Direction vector = (cos θ, sin θ) with θ measured clockwise from 0° = rightward; the unit
    // square's corners are projected onto it, and the start/end points sit at the smallest and
    // largest projection along that vector.
    private static (System.Windows.Point start, System.Windows.Point end) CustomAxis(double angleDegrees)
    {
        var radians = angleDegrees * Math.PI / 180;
        var dirX = Math.Cos(radians);
        var dirY = Math.Sin(radians);
        // Projecting the unit square's four corners (0,0), (1,0), (0,1) and (1,1) onto the
        // direction gives 0, dirX, dirY and dirX+dirY. Including 0 keeps min ≤ 0 ≤ max, so the
        // axis always spans the whole square.
        var min = Math.Min(0, Math.Min(dirX, Math.Min(dirY, dirX + dirY)));
        var max = Math.Max(0, Math.Max(dirX, Math.Max(dirY, dirX + dirY)));
        // The endpoints lie on the line through the origin along the direction, so the brush's
        // gradient lines are perpendicular to it and reach every corner. For 45°, dir ≈ (0.707,
        // 0.707), min = 0 and max ≈ 1.414, which gives start (0,0) and end ≈ (1,1).
        return (new(min * dirX, min * dirY), new(max * dirX, max * dirY));
    }

    private static System.Windows.Media.Brush CreateSwatch(LedSidebarPreset preset)
    {
        System.Windows.Media.Brush brush;
        // Any preset that isn't a Gradient, or a Gradient with no stops, falls through to the
        // solid branch.
        if (preset is not null && preset.Kind == LedSidebarPresetKind.Gradient && preset.Stops is { Count: > 0 } stops)
        {
            // StartPoint/EndPoint are set per preset so the swatch follows the preset's own
            // direction.
            var linear = new LinearGradientBrush();
            (linear.StartPoint, linear.EndPoint) = SwatchAxis(preset.Direction, preset.CustomAngleDegrees);
            // The stops are sorted by position first, so the swatch reads the same whatever order
            // the preset stores them in.
            foreach (var stop in stops.OrderBy(s => s.Position))
            {
                // Only R, G and B are copied, so the swatch is always opaque even when a stop's
                // colour carries alpha.
                linear.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(stop.Color.R, stop.Color.G, stop.Color.B), stop.Position));
            }

            brush = linear;
        }
        else
        {
            // A missing colour becomes the default value, so the swatch renders in whatever colour
            // that default produces and never throws.
            var color = preset.Color ?? default;
            brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
        }

        // The brush is frozen because it is shared read-only by the row and never changed after
        // construction.
        brush.Freeze();
        return brush;
    }
}
