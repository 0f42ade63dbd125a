/*
 * Shows the system open and save dialogs for dashboard share files and returns the chosen path, or
 * null when the user cancels. Import accepts package and JSON files, while export offers only the
 * package type.
 */
using Microsoft.Win32;
using SimOs.Resources.Strings;

namespace SimOs.Services.Sharing;

/// <summary>Picks the dashboard share files through the system file dialogs.</summary>
[ServiceRegistration(ServiceType = typeof(IDashboardSharePrompts))]
public sealed class DashboardSharePrompts : IDashboardSharePrompts
{
    private const string ExportFilterPattern = "*.simosdash";

    // A JSON dashboard can be picked for import as well.
    private const string ImportFilterPattern = "*.simosdash;*.json";

    public string? PickDashboardImportFile()
    {
        OpenFileDialog dialog = new()
        {
            Filter = $"{SharingStrings.Dashboard_FileFilter_Label} ({ImportFilterPattern})|{ImportFilterPattern}",
            Title = SharingStrings.Dashboard_Import_Title,
        };

        // ShowDialog returns a nullable bool, so only an explicit true counts as a pick.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? PickDashboardExportPath(string suggestedName)
    {
        // With AddExtension and DefaultExt set, a name typed without an extension gets .simosdash
        // appended.
        SaveFileDialog dialog = new()
        {
            Filter = $"{SharingStrings.Dashboard_FileFilter_Label} ({ExportFilterPattern})|{ExportFilterPattern}",
            DefaultExt = ".simosdash",
            FileName = suggestedName,
            AddExtension = true,
            Title = SharingStrings.Dashboard_Export_Title,
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
