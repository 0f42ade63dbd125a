using System.Text;

namespace SimOs.Core.IO;

/// <summary>
/// File writes that never leave a half-written file behind: the bytes go to a temporary file in
/// the same folder, which then replaces the target in one move.
/// </summary>
public static class SafeFile
{
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    public static void WriteAllTextAtomic(string path, string contents) =>
        WriteAllBytesAtomic(path, Utf8NoBom.GetBytes(contents));

    public static Task WriteAllTextAtomicAsync(string path, string contents, CancellationToken cancellationToken = default) =>
        WriteAllBytesAtomicAsync(path, Utf8NoBom.GetBytes(contents), cancellationToken);

    /// <summary>
    /// As <see cref="WriteAllTextAtomicAsync"/>, but throws an <see cref="IOException"/> rather
    /// than replace a file that already exists.
    /// </summary>
    public static Task WriteAllTextAtomicNewAsync(string path, string contents, CancellationToken cancellationToken = default) =>
        WriteAsync(path, Utf8NoBom.GetBytes(contents), overwrite: false, cancellationToken);

    public static void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        var temporary = TemporaryPathFor(path);
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    public static Task WriteAllBytesAtomicAsync(string path, byte[] bytes, CancellationToken cancellationToken = default) =>
        WriteAsync(path, bytes, overwrite: true, cancellationToken);

    /// <summary>
    /// Moves a file that could not be read out of the way, so the next write does not destroy the
    /// only copy of its data.
    /// </summary>
    /// <returns>Where the file was moved, or null when it could not be moved.</returns>
    public static string? PreserveCorruptFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;

            var preserved = $"{path}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Move(path, preserved, overwrite: true);
            return preserved;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static async Task WriteAsync(string path, byte[] bytes, bool overwrite, CancellationToken cancellationToken)
    {
        var temporary = TemporaryPathFor(path);
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, path, overwrite);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    private static string TemporaryPathFor(string path) => $"{path}.{Guid.NewGuid():N}.tmp";

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
