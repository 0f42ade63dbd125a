/*
 * Holds the fields a designer edits for a sample popup, each raising change notification, and
 * converts them to and from the runtime popup model used for display. Export maps media colors to
 * the ARGB color type and turns blank subtitle or icon text into null, while import maps colors
 * back and copies text as given. Two factory methods give starting values for a normal popup and
 * an alert banner.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Popups;
using SimOs.Core.Led.Gradient;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Editable preview of a popup for designer authoring.
/// Converts to/from <see cref="ActivePopup"/> for display.
/// </summary>
public sealed partial class EditablePopupPreview : TrackableObject
{
    /// <summary>
    /// These defaults equal CreateStandardPreset's title, subtitle and accent, so a plain new
    /// instance and the standard preset start the same.
    /// </summary>
    [ObservableProperty]
    private string? _title = "POPUP TITLE";

    [ObservableProperty]
    private string? _subtitle = "Subtitle text";

    [ObservableProperty]
    private Color _accentColor = Color.FromRgb(0, 191, 219);

    /// <summary>
    /// Left transparent by default and by the standard preset; only the banner preset sets a solid
    /// background.
    /// </summary>
    [ObservableProperty]
    private Color _backgroundColor = Colors.Transparent;

    [ObservableProperty]
    private Color _textColor = Colors.Transparent;

    [ObservableProperty]
    private bool _isAlertBanner;

    [ObservableProperty]
    private bool _shouldPulse;

    /// <summary>
    /// Neither preset changes this, so both start at Normal priority.
    /// </summary>
    [ObservableProperty]
    private PopupPriority _priority = PopupPriority.Normal;

    /// <summary>
    /// Null by default, so the standard preset exports no icon; the banner preset supplies path
    /// data.
    /// </summary>
    [ObservableProperty]
    private string? _iconPath = null;

    /// <summary>
    /// Creates an ActivePopup from the current editable values for display.
    /// </summary>
    public ActivePopup ToActivePopup() => new()
    {
        Id = "designer-preview",
        Type = PopupType.Custom,
        Priority = Priority,
        Title = Title,
        Subtitle = string.IsNullOrWhiteSpace(Subtitle) ? null : Subtitle,
        AccentColor = AccentColor.ToArgbColor(),
        BackgroundColor = BackgroundColor.ToArgbColor(),
        TextColor = TextColor.ToArgbColor(),
        IsAlertBanner = IsAlertBanner,
        ShouldPulse = ShouldPulse,
        IconPath = string.IsNullOrWhiteSpace(IconPath) ? null : IconPath,
        DurationMs = null,
        IsDismissible = true
    };

    /// <summary>Populates values from an existing ActivePopup.</summary>
    public void LoadFrom(ActivePopup popup)
    {
        // Reads back every field export writes from editable state; Id, Type, DurationMs and
        // IsDismissible are not copied because export always sets fixed values for them.
        Title = popup.Title;
        // A blank subtitle is stored unchanged here; the blank-to-null mapping happens only on
        // export.
        Subtitle = popup.Subtitle;
        // Each color uses the conversion opposite to the ToArgbColor calls in ToActivePopup.
        AccentColor = popup.AccentColor.ToMediaColor();
        BackgroundColor = popup.BackgroundColor.ToMediaColor();
        TextColor = popup.TextColor.ToMediaColor();
        IsAlertBanner = popup.IsAlertBanner;
        ShouldPulse = popup.ShouldPulse;
        Priority = popup.Priority;
        IconPath = popup.IconPath;
    }

    /// <summary>Creates default standard popup preview values.</summary>
    public static EditablePopupPreview CreateStandardPreset() => new()
    {
        Title = "POPUP TITLE",
        Subtitle = "Subtitle text",
        AccentColor = Color.FromRgb(0, 191, 219),
    };

    /// <summary>Creates default banner popup preview values.</summary>
    public static EditablePopupPreview CreateBannerPreset() => new()
    {
        Title = "ALERT BANNER",
        IsAlertBanner = true,
        ShouldPulse = true,
        AccentColor = Color.FromRgb(255, 50, 70),
        BackgroundColor = Color.FromRgb(255, 50, 70),
        TextColor = Colors.White,
        IconPath = "M 12,2 L 22,20 L 2,20 Z M 12,8 L 12,14 M 12,16 L 12,18",
    };
}
