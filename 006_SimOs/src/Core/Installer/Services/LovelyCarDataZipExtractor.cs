/*
 * Copies the data subtree of a branch zipball into a target folder. GetRootFolder finds the
 * top-level folder name, and ExtractDataFolder uses it to select entries under root/data/ and
 * write them by their relative paths under the destination.
 */
using System.IO.Compression;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// Extracts the <c>data/</c> subtree from a GitHub branch zipball.
/// </summary>
public static class LovelyCarDataZipExtractor
{
    /// <summary>Returns the archive root folder (first path segment of the first entry).</summary>
    public static string GetRootFolder(ZipArchive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);

        var firstEntry = archive.Entries.FirstOrDefault()
            ?? throw new InvalidOperationException("lovely-car-data zip archive is empty.");

        // Taken from the first entry only, so 'root/README.md' gives 'root'; entries under any
        // other top folder are then ignored by ExtractDataFolder.
        return firstEntry.FullName.Split('/')[0];
    }

    /// <summary>
    /// Extracts <c>rootFolder/data/</c> into <paramref name="dataPath"/>.
    /// </summary>
    public static void ExtractDataFolder(ZipArchive archive, string rootFolder, string dataPath)
    {
        ArgumentNullException.ThrowIfNull(archive);

        var dataEntryPath = $"{rootFolder}/data/";
        Directory.CreateDirectory(dataPath);

        var fullDataPath = Path.GetFullPath(dataPath);
        var dataPathPrefix = Path.EndsInDirectorySeparator(fullDataPath)
            ? fullDataPath
            : fullDataPath + Path.DirectorySeparatorChar;

        foreach (var entry in archive.Entries)
        {
            if (!entry.FullName.StartsWith(dataEntryPath, StringComparison.Ordinal))
            {
                continue;
            }

            // For example 'root/data/cars/a.json' becomes 'cars/a.json', while the 'root/data/'
            // entry itself leaves an empty string and is skipped.
            var relativePath = entry.FullName.Substring(dataEntryPath.Length);
            if (relativePath.Length == 0)
            {
                continue;
            }

            var destinationPath = Path.GetFullPath(Path.Combine(fullDataPath, relativePath));
            // Rejects entries whose resolved path leaves the data folder, such as
            // 'root/data/../x.json'; the trailing separator on the prefix keeps a sibling like
            // 'data2' from passing the check.
            if (!destinationPath.StartsWith(dataPathPrefix, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(destinationPath, fullDataPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"lovely-car-data zip entry '{entry.FullName}' resolves outside the data folder.");
            }

            // Entries with an empty Name end in a slash and stand for folders.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                // Existing files are overwritten, while files already in the folder that are
                // absent from the archive stay in place.
                entry.ExtractToFile(destinationPath, overwrite: true);
            }
        }
    }
}
