using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Core.Devices.DesktopInput;

/// <summary>
/// Only Applied changes the draft; every other result leaves it unchanged and names why.
/// </summary>
public enum DesktopDraftEdit
{
    /// <summary>The edit was applied.</summary>
    Applied,
    /// <summary>The source is already bound on a different funky; one value per source holds.</summary>
    SourceInUse,
    /// <summary>No free keyboard slot.</summary>
    Full,
    /// <summary>No such funky.</summary>
    NotFound,
    /// <summary>The funky holds no physical default or keyboard keys.</summary>
    EmptyBinding
}
