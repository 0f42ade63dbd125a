using System;
using System.Collections.Concurrent;
using System.IO;

using SimOs.Core.Logging;

namespace SimOs.Core.Dashboard.Assets;

/// <summary>An <see cref="IDashboardImageSource"/> that resolves dashboard images from the file system.</summary>
/// <remarks>
/// <para>
/// Component images are tried as given (relative paths against the current directory), then against
/// the application base directory, then the Documents dashboards.
/// </para>
/// <para>
/// Background images are tried as given, then under the application's <c>Dashboards</c> folder;
/// <c>pack://</c> URIs are skipped. Keys with the <c>asset:</c> scheme are read from the asset store
/// instead of the file system, and only bytes that pass the image check are returned.
/// </para>
/// </remarks>
public sealed class FileDashboardImageSource : IDashboardImageSource
{
    private readonly string _appBaseDirectory;
    private readonly string _documentsDashboardsDirectory;
    private readonly ILoggerAdapter? _logger;
    private readonly DashboardAssetStore? _assets;
    private readonly Func<string, bool>? _candidateFilter;
    private readonly ConcurrentDictionary<string, byte> _rejected = new(StringComparer.Ordinal);

    public FileDashboardImageSource(
        string appBaseDirectory,
        string documentsDashboardsDirectory,
        ILoggerAdapter? logger = null,
        DashboardAssetStore? assets = null,
        Func<string, bool>? candidateFilter = null)
    {
        _appBaseDirectory = appBaseDirectory;
        _documentsDashboardsDirectory = documentsDashboardsDirectory;
        _logger = logger;
        _assets = assets;
        _candidateFilter = candidateFilter;
    }

    /// <summary>
    /// Asset keys never fall back to the file system; other keys try the given path first, so a
    /// relative key resolves against the current directory before the base directory.
    /// </summary>
    public byte[]? ReadComponentImage(string imageKey)
        => IsAssetLike(imageKey)
            ? ReadAsset(imageKey)
            : ReadFirst(imageKey, imageKey,
                Path.Combine(_appBaseDirectory, imageKey),
                Path.Combine(_documentsDashboardsDirectory, imageKey));

    public byte[]? ReadBackgroundImage(string backgroundImagePath)
    {
        if (IsAssetLike(backgroundImagePath))
        {
            return ReadAsset(backgroundImagePath);
        }

        // A pack:// URI has no file-system meaning.
        if (backgroundImagePath.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return ReadFirst(backgroundImagePath, backgroundImagePath,
            Path.Combine(_appBaseDirectory, "Dashboards", backgroundImagePath));
    }

    /// <summary>
    /// Leading whitespace is ignored and the scheme match is case-insensitive, so " Asset:x" also
    /// counts.
    /// </summary>
    private static bool IsAssetLike(string key)
        => key.TrimStart().StartsWith("asset:", StringComparison.OrdinalIgnoreCase);

    private byte[]? ReadAsset(string key)
    {
        if (DashboardAssetKeys.TryGetId(key, out var id)
            && _assets?.Read(id) is { } bytes
            && DashboardImageBytes.IsAcceptable(bytes))
        {
            return bytes;
        }

        // `asset:<id>` never resolves to a file-system path, so a miss here has nothing left to fall back to.
        return null;
    }

    private byte[]? ReadFirst(string key, params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            // The filter runs before any file access, so a rejected candidate is never probed or
            // read.
            if (_candidateFilter is not null && !_candidateFilter(candidate!))
            {
                continue;
            }

            try
            {
                if (!File.Exists(candidate!))
                {
                    continue;
                }
                // Only bytes that pass the image check are returned; the first existing file decides.
                var bytes = File.ReadAllBytes(candidate!);
                // The first existing file decides: an invalid image there returns null rather than
                // trying later candidates.
                if (!DashboardImageBytes.IsAcceptable(bytes))
                {
                    LogRejectedOnce(key, candidate!);
                    return null;
                }

                return bytes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                LogRejectedOnce(key, candidate!);
                return null;
            }
        }

        return null;
    }

    private void LogRejectedOnce(string key, string path)
    {
        // Warns once per key for the lifetime of this instance, whatever path failed, so repeated
        // redraws do not flood the log.
        if (_rejected.TryAdd(key, 0))
        {
            _logger?.LogWarning("Dashboard image '{0}' at '{1}' is unreadable or not a supported image and was skipped.", key, path);
        }
    }
}
