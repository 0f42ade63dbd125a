/*
 * Serves font files from one directory by bare file name, listing them once at construction. Reads
 * are limited to that snapshot, so a file added later is not served, and a listed file that
 * vanishes or cannot be read gives null.
 */
namespace SimOs.Core.Dashboard.Assets;

public sealed class DirectoryDashboardFontSource : IDashboardFontSource
{
    private readonly string _directory;
    private readonly HashSet<string> _names;

    public DirectoryDashboardFontSource(string directory)
    {
        _directory = directory;
        // A missing directory gives an empty list, which the bootstrap treats as no font source.
        FileNames = Directory.Exists(directory)
            ? Directory.EnumerateFiles(directory, "*.*").Select(Path.GetFileName).ToArray()
            : Array.Empty<string>();
        _names = new HashSet<string>(FileNames, StringComparer.Ordinal);
    }

    public IReadOnlyList<string> FileNames { get; }

    public byte[]? Read(string fileName)
    {
        if (!_names.Contains(fileName))
        {
            return null;
        }
        try
        {
            return File.ReadAllBytes(Path.Combine(_directory, fileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
