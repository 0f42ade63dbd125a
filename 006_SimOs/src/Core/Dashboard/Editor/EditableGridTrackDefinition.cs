/*
 * Wraps a domain grid track's size mode and value in observable properties for editing, adding the
 * track's position index, and converts back to the domain form, which drops the index.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableGridTrackDefinition : TrackableObject
{
    [ObservableProperty]
    private GridSizeMode mode;

    [ObservableProperty]
    private double value = 1;

    [ObservableProperty]
    private int index;

    public static EditableGridTrackDefinition FromDomain(GridTrackDefinition domain, int index) => new()
    {
        Mode = domain.Mode,
        Value = domain.Value,
        Index = index
    };

    public GridTrackDefinition ToDomain() => new()
    {
        Mode = Mode,
        Value = Value
    };
}
