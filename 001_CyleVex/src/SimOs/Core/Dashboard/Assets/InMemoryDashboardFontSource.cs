namespace SimOs.Core.Dashboard.Assets;

/// <summary>
/// In-memory font source: file names paired by index with their bytes — the font
/// pipeline's equivalent of <see cref="InMemoryDashboardImageSource"/>. Unknown
/// names return null.
/// </summary>
public sealed class InMemoryDashboardFontSource : IDashboardFontSource
{
    private readonly IReadOnlyList<byte[]> _files;

    /// <summary>
    /// Names and byte arrays must match by index and count; the lists are held without copying.
    /// </summary>
    public InMemoryDashboardFontSource(
        IReadOnlyList<string> fileNames, IReadOnlyList<byte[]> files)
    {
        _files = files;
        FileNames = fileNames;
    }

    public IReadOnlyList<string> FileNames { get; }

    public byte[]? Read(string fileName)
    {
        for (var i = 0; i < FileNames.Count; i++)
        {
            // Matching is ordinal and case-sensitive, and the first match wins when a name
            // repeats.
            if (string.Equals(FileNames[i], fileName, StringComparison.Ordinal))
            {
                return _files[i];
            }
        }

        return null;
    }
}
