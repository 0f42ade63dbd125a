using System.IO;
using SimOs.Core.IO;
using SimOs.Core.Logging;

namespace SimOs.Services.Account;

/// <summary>
/// Remembers the account handle between launches.
/// </summary>
/// <remarks>
/// The handle is not a secret. It lives in its own one-line file.
/// </remarks>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class AccountHandleCache
{
    /// <summary>
    /// The longest handle that is kept.
    /// </summary>
    public const int MaxHandleLength = 20;

    private readonly ILoggerAdapter? _logger;
    private readonly object _gate = new();

    /// <summary>
    /// Opens the cache over a named file, or the default location of the shipped build.
    /// </summary>
    /// <param name="filePath">
    /// Where the handle is kept; defaults to <see cref="DefaultFilePath"/>.
    /// </param>
    public AccountHandleCache(string? filePath = null, ILoggerAdapter<AccountHandleCache>? logger = null)
    {
        FilePath = filePath ?? DefaultFilePath();
        _logger = logger;
    }

    /// <summary>
    /// Where the handle is kept.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// The location the shipped build keeps the cache under, in <c>%LocalAppData%</c>.
    /// </summary>
    public static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXTADOR simOS",
        "account",
        "handle.txt");

    /// <summary>
    /// Gets the kept handle, or <see langword="null"/> when none has ever been written (or a
    /// sign-out cleared it) or the file will not be read.
    /// </summary>
    /// <remarks>
    /// A file that is empty, larger than 80 bytes, or holds more than
    /// <see cref="MaxHandleLength"/> characters reads as no handle.
    /// </remarks>
    public string? Read()
    {
        // One lock guards Read, Write and Clear, so a read never sees a file that a write or
        // delete on this instance is partway through.
        lock (_gate)
        {
            try
            {
                FileInfo info = new(FilePath);
                // At most 4 UTF-8 bytes per character gives 20 × 4 = 80 bytes for the longest
                // handle that is kept. Anything larger is refused before the file is read.
                if (!info.Exists || info.Length > 80L)
                {
                    return null;
                }

                // Trimming drops a trailing newline or spaces left by hand edits, so those do not
                // count toward the 20-character limit.
                string text = File.ReadAllText(FilePath).Trim();
                return text.Length is >= 1 and <= MaxHandleLength ? text : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the exception type is logged, never the path contents or the handle.
                _logger?.LogWarning("The kept account handle could not be read ({0})", ex.GetType().Name);
                return null;
            }
        }
    }

    /// <summary>
    /// Writes the handle, creating the folder on first use. A handle over
    /// <see cref="MaxHandleLength"/> characters is not kept, and an empty one clears exactly as
    /// <see cref="Clear"/> does.
    /// </summary>
    public void Write(string handle)
    {
        ArgumentNullException.ThrowIfNull(handle);

        // A whitespace-only handle clears the file rather than writing a handle that Read would
        // trim to nothing.
        if (string.IsNullOrWhiteSpace(handle))
        {
            Clear();
            return;
        }

        // A handle that is too long is dropped without logging, and any handle already kept stays
        // on disk.
        if (handle.Length > MaxHandleLength)
        {
            return;
        }

        lock (_gate)
        {
            try
            {
                // The folder may not exist on first use. CreateDirectory does nothing when it
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                SafeFile.WriteAllTextAtomic(FilePath, handle);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Keeping a handle is a convenience; a failure is only logged.
                _logger?.LogWarning("The account handle could not be kept ({0})", ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Forgets the handle. A missing file is already forgotten, so this does not distinguish
    /// the two.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                // File.Delete does not throw for a missing file, so clearing twice is harmless.
                File.Delete(FilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.LogWarning("The kept account handle could not be removed ({0})", ex.GetType().Name);
            }
        }
    }
}
