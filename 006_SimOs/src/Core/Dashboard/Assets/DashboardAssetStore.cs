/*
 * Stores, reads and prunes dashboard images whose id is the SHA-256 hex of their bytes, kept in an
 * assets subfolder of the dashboards directory. StoreAsync checks id and media type, writes
 * through the injected atomic writer, and re-reads the file to confirm its hash. ImportAsync sends
 * picked files through the same path. Read probes each cataloged extension and returns only bytes
 * that still hash to the id. StoreAsync and RemoveUnreferencedAsync both hold one static
 * semaphore, so across every instance a store and a cleanup never overlap.
 */
using SimOs.Content.Sharing;
using SimOs.Core.IO;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.Dashboard.Assets;

// The one place id-keyed dashboard images are written: from a share package on receipt, or from an Add Image picker.
//
// Files are named <id>.<ext>.
[ServiceRegistration(Lifetime.Singleton)]
public sealed class DashboardAssetStore
{
    public const string FolderName = "assets";

    /// <summary>
    /// Unreferenced images younger than this survive cleanup; MarkStored restarts the clock when an
    /// existing image is stored again.
    /// </summary>
    internal static readonly TimeSpan OrphanGracePeriod = TimeSpan.FromHours(24);

    /// <summary>
    /// Built once when the type initializes, so a listed media type without a cataloged extension
    /// fails type initialization rather than a later call.
    /// </summary>
    private static readonly string[] Extensions = ExtensionsOf("image/png", "image/jpeg", "image/webp", "image/gif", "image/bmp");
    /// <summary>
    /// Static, so every instance in the process serializes stores and cleanup against each other.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// The public constructor supplies SafeFile.WriteAllBytesAtomicAsync; the internal one lets a
    /// caller substitute the write.
    /// </summary>
    private readonly Func<string, byte[], CancellationToken, Task> _writeAtomic;
    private readonly ILoggerAdapter? _logger;
    private readonly TimeProvider _timeProvider;
    private readonly string _dashboardsDirectory;

    public DashboardAssetStore(string? dashboardsDirectory = null, ILoggerAdapter<DashboardAssetStore>? logger = null, TimeProvider? timeProvider = null)
        : this(dashboardsDirectory, SafeFile.WriteAllBytesAtomicAsync, logger, timeProvider)
    {
    }

    internal DashboardAssetStore(
        string? dashboardsDirectory,
        Func<string, byte[], CancellationToken, Task> writeAtomic,
        ILoggerAdapter? logger = null,
        TimeProvider? timeProvider = null)
    {
        _writeAtomic = writeAtomic;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // A null directory resolves to the current user's dashboards folder; images live in its
        // assets subfolder, while cleanup scans the parent's files for references.
        _dashboardsDirectory = dashboardsDirectory ?? DashboardsFolder.ForCurrentUser();
        FolderPath = Path.Combine(_dashboardsDirectory, FolderName);
    }

    public string FolderPath { get; }

    /// <summary>
    /// Validation happens before any disk access. An intact existing copy is only re-dated;
    /// otherwise the bytes are written, re-read and verified.
    /// </summary>
    public async Task StoreAsync(SharePackageAsset asset, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (!SharePackageAssets.TryGetExtension(asset.MediaType, out var extension)
            || ContentHashes.Sha256Hex(asset.Bytes) != asset.Id)
        {
            throw new ArgumentException("The asset does not match its id or media type.", nameof(asset));
        }

        var path = Path.Combine(FolderPath, asset.Id + "." + extension);
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // An existing file counts only if its hash matches; a same-named corrupt file is
            // overwritten.
            if (ReadIntact(path, asset.Id) is not null)
            {
                MarkStored(path);
                return;
            }

            Directory.CreateDirectory(FolderPath);
            try
            {
                await _writeAtomic(path, asset.Bytes, cancellationToken);
                // Catches a write that reported success but left bytes that do not hash to the id.
                if (ReadIntact(path, asset.Id) is null)
                {
                    throw new IOException("The stored image does not match its id.");
                }
                return;
            }
            catch
            {
                // A file that verifies despite the exception is kept because its content is
                // correct; anything else is deleted before rethrowing.
                if (ReadIntact(path, asset.Id) is null)
                {
                    TryDelete(path);
                }
                throw;
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    // Removes stored images that neither a loaded layout nor a file in the dashboards folder references and whose
    // last write is older than the orphan grace period.
    //
    // A file that cannot be read could reference an asset, so the whole pass is skipped rather than risking a
    // wrong delete. An asset folder that is a reparse point is left alone.
    public async Task<int> RemoveUnreferencedAsync(IEnumerable<SimOs.Core.Dashboard.Models.DashboardLayout> loadedLayouts, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(loadedLayouts);
        // Checked before taking the gate: a missing folder means there is nothing to remove.
        if (!IsPlainDirectory(FolderPath))
        {
            return 0;
        }

        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Collected under the gate so no image can be stored between reading references and
            // deleting files.
            var referenced = DashboardAssetReferenceScan.Collect(_dashboardsDirectory, loadedLayouts);
            if (referenced is null)
            {
                _logger?.LogWarning("Dashboard images were not cleaned up because a file in '{0}' could not be read", _dashboardsDirectory);
                return 0;
            }

            // With the 24-hour grace period, a file written 25 hours ago is past the cutoff and
            // one written 23 hours ago is not. One written exactly 24 hours ago still qualifies
            // because IsRemovable uses <=.
            var cutoff = (_timeProvider.GetUtcNow() - OrphanGracePeriod).UtcDateTime;
            var removed = 0;
            foreach (var file in Directory.EnumerateFiles(FolderPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The checks short-circuit in order: name and location, then reference, then
                // reparse flag and age. A failed delete is logged and not counted.
                if (IsStoredImage(file, out var id) && !referenced.Contains(id) && IsRemovable(file, cutoff) && TryRemove(file))
                {
                    removed++;
                }
            }
            return removed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Dashboard images could not be cleaned up: {0}", ex.Message);
            return 0;
        }
        finally
        {
            Gate.Release();
        }
    }

    // Imports a picked file; only a recognized image type within the size limit is accepted.
    public async Task<string> ImportAsync(string sourcePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        // The whole file is read into memory before its type and size are checked.
        var raw = await File.ReadAllBytesAsync(sourcePath, cancellationToken);
        if (!DashboardImageBytes.TryGetPackageMediaType(raw, out var mediaType))
        {
            throw new InvalidDataException("The file is not a PNG, JPEG, WebP, GIF or BMP image within the size limit.");
        }

        var asset = SharePackageAssets.Create(mediaType, raw);
        await StoreAsync(asset, cancellationToken);
        // Returns the key form layouts use, which DashboardAssetKeys.TryGetId maps back to this id
        // during cleanup.
        return DashboardAssetKeys.For(asset.Id);
    }

    public byte[]? Read(string id)
    {
        // Non-ids are rejected before any path is built.
        if (!SharePackageAssets.IsAssetId(id))
        {
            return null;
        }
        // Extensions are tried in catalog order, and the first copy whose hash matches wins.
        foreach (var extension in Extensions)
        {
            if (ReadIntact(Path.Combine(FolderPath, id + "." + extension), id) is { } bytes)
            {
                return bytes;
            }
        }
        return null;
    }

    // Cataloged extensions for media types this store writes: a missing mapping is build-time drift, not user input.
    private static string[] ExtensionsOf(params string[] mediaTypes) =>
        mediaTypes.Select(type => SharePackageAssets.TryGetExtension(type, out var extension)
            ? extension
            : throw new InvalidOperationException(type)).ToArray();

    private static bool IsPlainDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        return info is { Exists: true } && !info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    /// <summary>
    /// Reparse-point files are never deleted, however old and unreferenced.
    /// </summary>
    private static bool IsRemovable(string path, DateTime cutoff) =>
        !File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint) && File.GetLastWriteTimeUtc(path) <= cutoff;

    // A stored image: a directly-contained file whose base name is an asset id with a cataloged extension.
    private bool IsStoredImage(string path, out string id)
    {
        // id is assigned even on a false result; the caller's && chain uses it only when this
        // returns true.
        id = Path.GetFileNameWithoutExtension(path);
        // Comparing full paths case-insensitively confirms the file sits directly in the assets
        // folder rather than only being named like an image.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(FolderPath));
        return SharePackageAssets.IsAssetId(id)
            && Extensions.Contains(Path.GetExtension(path).TrimStart('.'), StringComparer.Ordinal)
            && string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), folder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing, unreadable, empty, oversized or mismatched file gives null; only non-empty bytes
    /// of at most 16 MiB that hash to id are returned.
    /// </summary>
    private static byte[]? ReadIntact(string path, string id)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // One byte over the cap distinguishes an at-limit file from one that is too large.
            var capacity = (int)Math.Min(stream.Length, 16L * 1024 * 1024 + 1);
            var bytes = new byte[capacity];
            // Example: a 20 MiB file gets a 16 MiB + 1 buffer, fills it, and is rejected; a
            // 100-byte file reads exactly 100 bytes and is hashed as is.
            var read = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            if (read == 0 || read > 16 * 1024 * 1024)
            {
                return null;
            }
            // Trims the buffer only when the stream ended before its reported length.
            var exact = read == bytes.Length ? bytes : bytes[..read];
            return ContentHashes.Sha256Hex(exact) == id ? exact : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Refreshes the write time so the orphan grace period starts over.
    private void MarkStored(string path)
    {
        try
        {
            File.SetLastWriteTimeUtc(path, _timeProvider.GetUtcNow().UtcDateTime);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed re-date is only logged, so the store still counts as done.
            _logger?.LogWarning("Dashboard image '{0}' could not be dated: {1}", path, ex.Message);
        }
    }

    /// <summary>
    /// Reports success so the cleanup count includes only files actually deleted.
    /// </summary>
    private bool TryRemove(string path)
    {
        try
        {
            File.Delete(path);
            _logger?.LogInformation("Removed unreferenced dashboard image '{0}'", path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Dashboard image '{0}' could not be removed: {1}", path, ex.Message);
            return false;
        }
    }

    // A failed write must not leave a partial file for the next reader to trust.
    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Dashboard image '{0}' could not be removed after a failed write: {1}", path, ex.Message);
        }
    }
}
