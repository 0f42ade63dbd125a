using SimOs.ViewModels;

namespace SimOs.Services.Sharing;

/// <summary>
/// The seam between the package import host and whatever held content is currently open for
/// editing.
/// </summary>
public interface IExternalLedImportTarget
{
    /// <summary>
    /// Whether editing is open on the given profile, with anything changed.
    /// </summary>
    bool HasUnsavedChanges(Guid profileId);
}
