using System.Globalization;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.Services.Account;
using SimOs.Services.Catalog;

namespace SimOs.Services.Library;

/// <summary>
/// Writes the given library items to a folder the user chose. Each item gets its own file, placed
/// under a folder for its group and then a folder for its kind's category. Items whose license
/// blocks export are written only when the signed-in user owns them; the others are skipped with
/// a reason.
/// </summary>
[ServiceRegistration]
public sealed class LibraryExportSession
{
    private readonly ILoggerAdapter<LibraryExportSession> _logger;
    private readonly ICatalogApiClient? _catalogClient;
    private readonly AccountHandleCache? _handleCache;

    public LibraryExportSession(
        ILoggerAdapter<LibraryExportSession> logger,
        ICatalogApiClient? catalogClient = null,
        AccountHandleCache? handleCache = null)
    {
        _logger = logger;
        _catalogClient = catalogClient;
        _handleCache = handleCache;
    }

    /// <summary>exports each item to its own file under <paramref name="folder"/>. Items that are
    /// blocked or cannot be exported are skipped with a reason. <paramref name="progress"/> reports
    /// each item handled — written, skipped, or failed.
    /// </summary>
    public async Task<LibraryExportSummary> ExportAsync(
        IEnumerable<LibraryItem> items,
        string folder,
        IProgress<int>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(folder);
        var skipped = new List<(string Name, string Reason)>();
        var warnings = new List<(string Name, string Reason)>();
        int written = 0, handled = 0;
        // The license check that needs the handle may be reached many times, but the account
        // lookup happens once; a null result is cached too.
        bool handleRead = false; // the signed-in handle is read at most once
        string? signedInHandle = null;
        foreach (var item in items)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }
            // Items marked own, or whose license allows export anyway, skip the account lookup
            // entirely.
            if (!item.IsOwn && LibraryLicenses.BlocksExport(item.License, isOwn: false))
            {
                if (!handleRead)
                {
                    try { signedInHandle = await LibraryLicenses.SignedInHandleAsync(_catalogClient, _handleCache, ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                    handleRead = true;
                }
                // Re-checked with real ownership: the first check assumed the user does not own
                // the item.
                if (LibraryLicenses.BlocksExport(item.License, LibraryLicenses.IsOwn(item, signedInHandle)))
                {
                    skipped.Add((item.Name, SharingStrings.Library_Export_LicenseBlocked));
                    progress?.Report(++handled);
                    continue;
                }
            }
            try
            {
                // Preparing runs off the calling thread, so the kind's export and the folder work
                // do not hold it up.
                var (file, path) = await Task.Run(() => PrepareAsync(item, folder));
                if (file is null || path is null)
                {
                    // A refusal carries its own reason; a missing file falls back to the generic
                    // failure text.
                    skipped.Add((item.Name, file?.Refusal ?? SharingStrings.Library_Export_Failed));
                }
                else
                {
                    // Not cancelled once started, so a file is never left half written by a late
                    // cancel.
                    await SafeFile.WriteAllBytesAtomicAsync(path, file.Bytes, CancellationToken.None);
                    written++;
                    foreach (var warning in file.Warnings)
                    {
                        warnings.Add((item.Name, warning));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure of one item is logged and counted as skipped, so the remaining items
                // are still exported.
                _logger.LogWarning("Library export of '{0}' failed: {1}", item.Name, ex.Message);
                skipped.Add((item.Name, SharingStrings.Library_Export_Failed));
            }
            // Reported once per item whatever the outcome, so the count reaches the number of
            // items handled unless cancelled.
            progress?.Report(++handled);
        }
        return new LibraryExportSummary(written, skipped) { Warnings = warnings };
    }

    /// <summary>the item's export file and the path it is written to in <paramref name="folder"/>:
    /// under a folder for its group, then one for its kind's category. No path is given where the
    /// item refuses or nothing could be exported.</summary>
    private static async Task<(LibraryExportFile? File, string? Path)> PrepareAsync(LibraryItem item, string folder)
    {
        // Not cancellable; cancellation is only checked between items.
        var file = await item.Kind.ExportAsync(item, CancellationToken.None);
        if (file is null || file.Refusal is not null)
        {
            return (file, null);
        }
        var directory = System.IO.Path.Combine(folder, FolderName(item.Group.DisplayName), FolderName(item.Kind.Category));
        // Creating an existing directory does nothing, so items sharing a group and category reuse
        // it.
        Directory.CreateDirectory(directory);
        return (file, FreePath(directory, file.FileName));
    }

    /// <summary>a name as a single folder name, stripped of characters folders reject.</summary>
    private static string FolderName(string name)
        => SimOs.Services.Sharing.ShareFileNames.SuggestedExportFileName(name, string.Empty);

    /// <summary><paramref name="fileName"/> in <paramref name="directory"/>, numbered when the name
    /// is taken, so two items named alike do not overwrite each other.</summary>
    private static string FreePath(string directory, string fileName)
    {
        var path = System.IO.Path.Combine(directory, fileName);
        var stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
        var extension = System.IO.Path.GetExtension(fileName);
        // Starts at 2, so "a.bin" taken gives "a (2).bin", then "a (3).bin". Checked against disk
        // only, so this is not reserved until written.
        for (int n = 2; System.IO.File.Exists(path); n++)
        {
            path = System.IO.Path.Combine(directory, string.Format(CultureInfo.InvariantCulture, "{0} ({1}){2}", stem, n, extension));
        }
        return path;
    }
}

/// <summary>
/// What an export wrote and what it declined to write. Each declined item carries the reason.
/// </summary>
public sealed record LibraryExportSummary(
    int Written,
    IReadOnlyList<(string Name, string Reason)> Skipped)
{
    /// <summary>problems the export noticed but carried past, each naming its item.</summary>
    public IReadOnlyList<(string Name, string Reason)> Warnings { get; init; } = Array.Empty<(string Name, string Reason)>();
}
