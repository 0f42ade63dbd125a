/*
 * Turns a dropped data object into existing folder paths plus file paths that ReadsPath accepts,
 * or an empty list.
 */
using System.Windows;

namespace SimOs.Views.Controls.Library;

public static class LibraryDrop
{
    public static IReadOnlyList<string> SharePaths(IDataObject? data)
    {
        if (data?.GetDataPresent(DataFormats.FileDrop) != true
            || data.GetData(DataFormats.FileDrop) is not string[] drop)
        {
            return Array.Empty<string>();
        }

        var shareCatalog = App.GetService<SimOs.Services.Library.LibraryContentKinds>();
        var paths = new List<string>();
        // If the service lookup yields null, only existing directories pass the filter.
        paths.AddRange(drop.Where(
            path => Directory.Exists(path) || (shareCatalog?.ReadsPath(path) ?? false)));
        return paths;
    }
}
