using SimOs.Content.Sharing;

namespace SimOs.Services.Sharing;

/// <summary>Reads a chosen share file, refusing one over the share size cap.</summary>
public static class ShareFileReader
{
    /// <summary>The file's bytes, or null when it is larger than <see cref="SharePackageLimits.MaxFileBytes"/>.
    /// Read failures come out as exceptions.</summary>
    public static async Task<byte[]?> ReadCappedAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        if (stream.Length > SharePackageLimits.MaxFileBytes)
            return null;

        // The length is checked again while reading, in case the file grows under the read.
        using var buffer = new MemoryStream((int)stream.Length);
        byte[] chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            if (buffer.Length + read > SharePackageLimits.MaxFileBytes)
                return null;
            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}

/// <summary>File names offered when something is exported.</summary>
public static class ShareFileNames
{
    /// <summary>The item's name made safe as a file name, with the extension added.</summary>
    public static string SuggestedExportFileName(string? name, string extension)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new string((name ?? string.Empty).Select(c => Array.IndexOf(invalid, c) >= 0 || char.IsControl(c) ? '_' : c).ToArray())
            .Trim()
            .TrimEnd('.');
        if (safe.Length == 0)
            safe = "export";
        return safe + extension;
    }
}

/// <summary>The "exported by" label written into a share package's manifest.</summary>
public static class ShareExportedBy
{
    public static string Label(string? version) =>
        string.IsNullOrWhiteSpace(version) ? "IXTADOR simOS" : $"IXTADOR simOS {version}";
}
