using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Core.Led.Profiles.Authoring;

/// <summary>
/// Threshold set for a single gear, exposing <c>Thresholds</c> for in-place list mutation and
/// <c>OnPropertyChanged("Thresholds")</c> for bulk replacement. If someone replaces the whole
/// collection, only the property notification fires — observers of fine-grained changes will not see it.
/// </summary>
public partial class EditableGearThresholds : ObservableObject
{
    /// <summary>
    /// Compared case-insensitively for "R" and "N"; any other non-numeric key maps to gear 0, same
    /// as neutral.
    /// </summary>
    [ObservableProperty]
    private string gearKey = string.Empty;

    /// <summary>
    /// Zero or negative makes every LED marker report NormalizedX 0.
    /// </summary>
    [ObservableProperty]
    private int redline;

    /// <summary>
    /// Replacing this collection raises only a property change; markers then re-read NormalizedX,
    /// but handlers hooked to the old collection's CollectionChanged stay on it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<int> thresholds = [];

    [ObservableProperty]
    private bool isManuallyEdited;

    [ObservableProperty]
    private bool needsReview;

    /// <summary>
    /// Numeric gear: R=-1, N=0, else the parsed number (0 when GearKey is not a number).
    /// GearKey is the display text.
    /// </summary>
    public int GearNumber => GearKey.ToUpperInvariant() switch
    {
        "R" => -1,
        "N" => 0,
        _ => int.TryParse(GearKey, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0,
    };
}
