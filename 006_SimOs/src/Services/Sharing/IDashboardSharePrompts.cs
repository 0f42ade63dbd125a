using Microsoft.Win32;

namespace SimOs.Services.Sharing;

/// <summary>
/// The window-system seams the share paths need: one for the import file picker and one for the
/// export save dialog.
/// </summary>
public interface IDashboardSharePrompts
{
    /// <summary>Returns null when the user cancels.</summary>
    string? PickDashboardImportFile();

    /// <summary>Returns null when the user cancels.</summary>
    string? PickDashboardExportPath(string suggestedName);
}
