using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls.Designer;
using System.ComponentModel;
using System.Windows;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// A single LED's shift-threshold marker inside the threshold designer.
/// <see cref="NormalizedX"/> is RPM/<see cref="EditableGearThresholds.Redline"/>; writing it
/// sets the LED's RPM, clamped between its neighboring thresholds.
/// <see cref="NormalizedY"/> is a fixed lane baseline and is not editable.
/// </summary>
public partial class EditableLedThreshold : ObservableObject, IDesignerItem
{
    private readonly EditableGearThresholds _gear;
    private readonly int _ledIndex;
    private readonly string _id;
    private readonly double _normalizedY;

    public EditableLedThreshold(EditableGearThresholds gear, int ledIndex, double normalizedY = 0.5)
    {
        ArgumentNullException.ThrowIfNull(gear);
        ArgumentOutOfRangeException.ThrowIfNegative(ledIndex);
        _gear = gear;
        _ledIndex = ledIndex;
        _normalizedY = normalizedY;
        _id = Guid.CreateVersion7().ToString("N");
        // The gear now holds a reference to this marker; call Detach when discarding it so the
        // gear stops raising into it.
        _gear.PropertyChanged += OnGearPropertyChanged;
    }

    public EditableGearThresholds Gear => _gear;

    public int LedIndex => _ledIndex;

    public string Id => _id;

    public double NormalizedX
    {
        get
        {
            // Guards divide-by-zero and an index left past the end after the gear's list shrinks.
            if (_gear.Redline <= 0 || _ledIndex >= _gear.Thresholds.Count)
            {
                return 0d;
            }

            return (double)_gear.Thresholds[_ledIndex] / _gear.Redline;
        }
        set
        {
            // Out-of-range index silently ignores the drag instead of throwing.
            if (_ledIndex >= _gear.Thresholds.Count)
            {
                return;
            }

            // Clamped against the neighboring thresholds only.
            int rpm = (int)Math.Round(value * _gear.Redline);
            // Indexer assignment raises CollectionChanged Replace, not a Thresholds property
            // change, so this marker's own NormalizedX notice does not come from this write.
            _gear.Thresholds[_ledIndex] = ClampToMonotonic(rpm);
        }
    }

    public double NormalizedY
    {
        get => _normalizedY;
        set { } // Baseline lane, not editable; no-op setter satisfies IDesignerItem's definition.
    }

    [ObservableProperty]
    private bool isSelected;

    public bool IsDraggable => true;

    public bool IsSelectable => true;

    public int ZIndex => 10; // Above the redline marker; LED thresholds are the primary edit target.

    [ObservableProperty]
    private bool isLocked;

    public DesignerShapeHint ShapeHint => DesignerShapeHint.Ellipse;

    public string DisplayName => $"LED {_ledIndex + 1}";

    public Rect GetBounds(double canvasWidth, double canvasHeight)
    {
        double cx = NormalizedX * canvasWidth;
        double cy = _normalizedY * canvasHeight;
        return new Rect(cx - 6, cy - 6, 12, 12);
    }

    /// <summary>
    /// Keeps this LED's threshold within its neighbor bounds
    /// (<c>Thresholds[_ledIndex-1] .. Thresholds[_ledIndex+1]</c>, falling back to
    /// <c>0 .. Redline</c> at the ends). Neighbors keep their own values.
    /// </summary>
    private int ClampToMonotonic(int rpm)
    {
        // The first LED's floor is 0 and the last LED's ceiling is Redline; a last threshold above
        // a later-lowered redline is pulled down on its next drag.
        int lower = _ledIndex > 0 ? _gear.Thresholds[_ledIndex - 1] : 0;
        int upper = _ledIndex + 1 < _gear.Thresholds.Count ? _gear.Thresholds[_ledIndex + 1] : _gear.Redline;

        // Neighbors authored out of order: pin to the lower bound.
        if (upper < lower)
        {
            upper = lower;
        }

        return Math.Clamp(rpm, lower, upper);
    }

    /// <summary>
    /// Unsubscribes from the gear's change notifications.
    /// </summary>
    public void Detach()
    {
        _gear.PropertyChanged -= OnGearPropertyChanged;
    }

    private void OnGearPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only whole-collection replacement or redline changes refresh; in-place edits to other
        // entries do not notify this marker.
        if (e.PropertyName is nameof(EditableGearThresholds.Thresholds) or nameof(EditableGearThresholds.Redline))
        {
            OnPropertyChanged(nameof(NormalizedX));
        }
    }
}
