using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Controls.Designer;
using System.ComponentModel;
using System.Windows;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// Redline marker inside the threshold designer. <see cref="NormalizedX"/> is the gear's
/// current redline as a fraction of the redline captured when the marker was created;
/// assigning it sets the redline (never below 1).
/// </summary>
public partial class EditableRedlineMarker : ObservableObject, IDesignerItem
{
    private readonly EditableGearThresholds _gear;
    private readonly int _baselineRedline;
    private readonly string _id;
    private readonly double _normalizedY;

    public EditableRedlineMarker(EditableGearThresholds gear, double normalizedY = 0.5)
    {
        ArgumentNullException.ThrowIfNull(gear);
        _gear = gear;
        // Captured once; later redline edits move the marker relative to this fixed value rather
        // than rescaling the axis.
        _baselineRedline = gear.Redline;
        _normalizedY = normalizedY;
        _id = Guid.CreateVersion7().ToString("N");
        _gear.PropertyChanged += OnGearPropertyChanged;
    }

    public EditableGearThresholds Gear => _gear;

    public string Id => _id;

    /// <summary>
    /// Returns 1.0 when the baseline redline is zero or less: with no baseline to be a
    /// fraction of, the marker reports "no change from baseline".
    /// </summary>
    public double NormalizedX
    {
        get
        {
            // A gear created with redline 0 keeps a 1.0 marker whose drags always write 1.
            if (_baselineRedline <= 0)
            {
                return 1d;
            }

            return (double)_gear.Redline / _baselineRedline;
        }
        set
        {
            // With baseline 7000, dragging to 1.1 sets redline 7700.
            int rpm = (int)Math.Round(value * _baselineRedline);
            // Floors at 1 so the LED markers' divide by Redline stays valid.
            _gear.Redline = Math.Max(1, rpm);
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

    /// <summary>
    /// Below LED markers at 10, so an overlapping LED wins the hit test.
    /// </summary>
    public int ZIndex => 5;

    [ObservableProperty]
    private bool isLocked;

    public string DisplayName => "Redline";

    public Rect GetBounds(double canvasWidth, double canvasHeight)
    {
        double cx = NormalizedX * canvasWidth;
        double cy = _normalizedY * canvasHeight;
        return new Rect(cx - 6, cy - 6, 12, 12);
    }

    /// <summary>
    /// Ownership-scoped teardown, same contract as <see cref="EditableLedThreshold.Detach"/>.
    /// </summary>
    public void Detach()
    {
        _gear.PropertyChanged -= OnGearPropertyChanged;
    }

    private void OnGearPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditableGearThresholds.Redline))
        {
            OnPropertyChanged(nameof(NormalizedX));
        }
    }
}
