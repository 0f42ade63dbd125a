using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Rendering.Skia;

using SkiaSharp;

namespace SimOs.Core.Dashboard.Fonts;

/// <summary>Finds the installed file behind one of the styles SkiaSharp's own matcher chose for a family.</summary>
/// <remarks>
/// <para>
/// Each weight from 100 to 900 in steps of 50 is matched upright at normal width. Matches that yield
/// the same face (length, face index, weight and variation axes) are merged into one entry listing
/// every requested weight that chose it.
/// </para>
/// <para>
/// A face is accepted only when a file in one of the font directories has the same length and the
/// same bytes as the stream SkiaSharp opens for it; that file's SHA-256 is kept. File and stream are
/// compared in 64 KB chunks through rented pool buffers.
/// </para>
/// </remarks>
internal sealed class SystemFontResolver : ISystemFontFiles, IDisposable
{
    /// <summary>
    /// The shared instance is built on first use and caps single font files at 32 MB.
    /// </summary>
    private static readonly Lazy<SystemFontResolver> InstalledResolver = new(
        () => new SystemFontResolver(InstalledFontDirectories(), maxFontBytes: 32 * 1024 * 1024, maxCachedBytes: DefaultMaxCachedBytes));

    /// <summary>64 MB, ceiling on the bytes held by _files across every cached family.</summary>
    public const long DefaultMaxCachedBytes = 64L * 1024 * 1024;

    /// <summary>Number of families kept before the family cache is cleared.</summary>
    private const int MaxCachedFamilies = 64;

    /// <summary>64 KB per compared chunk.</summary>
    private const int CompareChunkBytes = 64 * 1024;

    private readonly SKFontManager _fontManager = SKFontManager.CreateDefault();
    private readonly IReadOnlyList<string> _fontDirectories;
    private readonly int _maxFontBytes;
    private readonly long _maxCachedBytes;
    private readonly object _gate = new();
    private readonly Dictionary<string, ResolvedSystemFace[]> _families = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (byte[] Bytes, byte[] Hash)> _files = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<long, List<string>>? _filesByLength;
    private long _cachedBytes;
    private bool _disposed;

    public SystemFontResolver(
        IReadOnlyList<string> fontDirectories,
        int maxFontBytes = 32 * 1024 * 1024,
        long maxCachedBytes = DefaultMaxCachedBytes)
    {
        _fontDirectories = fontDirectories ?? throw new ArgumentNullException(nameof(fontDirectories));
        _maxFontBytes = maxFontBytes;
        _maxCachedBytes = maxCachedBytes;
    }

    public static SystemFontResolver Installed => InstalledResolver.Value;

    /// <summary>Total bytes held by _files.</summary>
    public long CachedBytes
    {
        get
        {
            lock (_gate)
            {
                return _cachedBytes;
            }
        }
    }

    public static IReadOnlyList<string> InstalledFontDirectories() =>
    [
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"),
    ];

    public ResolvedSystemFace[] Resolve(string family)
    {
        if (!BrokeredFontRules.IsAcceptableFamilyName(family))
        {
            return Array.Empty<ResolvedSystemFace>();
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return Array.Empty<ResolvedSystemFace>();
            }

            if (_families.TryGetValue(family, out var cached))
            {
                return cached;
            }
        }

        // Resolution runs outside the lock, so two callers may resolve the same family at once;
        // the first result stored wins.
        var resolved = ResolveUncached(family);
        lock (_gate)
        {
            if (_families.TryGetValue(family, out var racing))
            {
                return racing;
            }

            // The whole cache is dropped at the limit rather than evicting single entries, so the
            // 65th family starts an empty cache.
            if (_families.Count >= MaxCachedFamilies)
            {
                _families.Clear();
            }

            _families[family] = resolved;
            return resolved;
        }
    }

    /// <summary>Reads a resolved face's file; <see langword="null"/> when it no longer has the resolved length and hash.</summary>
    public byte[]? Read(ResolvedSystemFace face)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return null;
            }

            if (_files.TryGetValue(face.Path, out var cached) && cached.Hash.AsSpan().SequenceEqual(face.Hash))
            {
                return cached.Bytes;
            }
        }

        byte[] bytes;
        try
        {
            if (face.Length <= 0 || face.Length > _maxFontBytes || new FileInfo(face.Path).Length != face.Length)
            {
                return null;
            }

            bytes = File.ReadAllBytes(face.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        if (bytes.Length != face.Length || !SHA256.HashData(bytes).AsSpan().SequenceEqual(face.Hash))
        {
            return null;
        }

        lock (_gate)
        {
            if (!_disposed && bytes.Length <= _maxCachedBytes)
            {
                if (_files.Remove(face.Path, out var old))
                {
                    _cachedBytes -= old.Bytes.Length;
                }

                // Like the family cache, the file cache is dropped whole when the next file would pass the ceiling.
                if (_cachedBytes + bytes.Length > _maxCachedBytes)
                {
                    _files.Clear();
                    _cachedBytes = 0;
                }

                _files[face.Path] = (bytes, face.Hash);
                _cachedBytes += bytes.Length;
            }
        }

        return bytes;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _families.Clear();
            _files.Clear();
            _cachedBytes = 0;
            _fontManager.Dispose();
        }
    }

    private static bool SameAxes(FaceBuilder face, SKFontVariationPositionCoordinate[] axes)
    {
        if (face.Axes.Length != axes.Length)
        {
            return false;
        }

        for (var index = 0; index < axes.Length; index++)
        {
            if (face.Axes[index].Axis != axes[index].Axis || face.Axes[index].Value != axes[index].Value)
            {
                return false;
            }
        }

        return true;
    }

    /// <returns>The SHA-256 when <paramref name="path"/> is the same length as <paramref name="stream"/> and every byte of it verifies against the rewound stream, else <see langword="null"/>.</returns>
    private static byte[]? HashIfSame(SKStreamAsset stream, string path, long length, byte[] streamChunk, byte[] fileChunk)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1, FileOptions.SequentialScan);
            // Rewind is needed because the same stream is compared against several candidate files
            // in turn.
            if (file.Length != length || !stream.Rewind())
            {
                return null;
            }

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var remaining = length;
            var firstChunk = true;
            while (remaining > 0)
            {
                // A 150 KB font compares as chunks of 65536, 65536 and 22528 bytes.
                var chunk = (int)Math.Min(CompareChunkBytes, remaining);
                if (!ReadFully(stream, streamChunk, chunk))
                {
                    return null;
                }

                file.ReadExactly(fileChunk, 0, chunk);
                // The font signature is checked only on the first chunk, so a non-font file with
                // matching bytes still never yields a hash.
                if ((firstChunk && !BrokeredFontRules.HasFontSignature(streamChunk.AsSpan(0, chunk)))
                    || !streamChunk.AsSpan(0, chunk).SequenceEqual(fileChunk.AsSpan(0, chunk)))
                {
                    return null;
                }

                // The hash covers only bytes already proven equal to the stream, so a returned
                // hash matches both.
                hash.AppendData(fileChunk, 0, chunk);
                firstChunk = false;
                remaining -= chunk;
            }

            return hash.GetHashAndReset();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <returns><see langword="false"/> on a short read.</returns>
    private static unsafe bool ReadFully(SKStreamAsset stream, byte[] buffer, int count)
    {
        fixed (byte* bytes = buffer)
        {
            var filled = 0;
            while (filled < count)
            {
                // SkiaSharp may return fewer bytes than asked, so reading loops until the chunk is
                // full; zero or negative means the stream ended early.
                var read = stream.Read((IntPtr)(bytes + filled), count - filled);
                if (read <= 0)
                {
                    return false;
                }

                filled += read;
            }
        }

        return true;
    }

    private ResolvedSystemFace[] ResolveUncached(string family)
    {
        var faces = new List<FaceBuilder>();
        // Seventeen weights are tried: 100, 150, ... 900.
        for (var weight = 100; weight <= 900; weight += 50)
        {
            using var typeface = _fontManager.MatchFamily(family, new SKFontStyle(weight, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright));
            if (typeface is null || !SkiaRenderCache.IsFamilyMatch(typeface, family))
            {
                continue;
            }

            using var stream = typeface.OpenStream(out var faceIndex);
            // Faces outside the length limit or with a face index outside 0 to 255 are skipped,
            // not resolved.
            if (stream is null || !stream.HasLength || stream.Length <= 0 || stream.Length > _maxFontBytes || faceIndex is < 0 or > 255)
            {
                continue;
            }

            var length = stream.Length;
            var faceWeight = typeface.FontStyle.Weight;
            var axes = typeface.VariationDesignPosition ?? [];
            if (axes.Length > 16)
            {
                continue;
            }

            // Weights that map to the same face are merged here, so each face file is compared and
            // hashed only once.
            var existing = faces.Find(face => face.Length == length
                && face.FaceIndex == faceIndex && face.FaceWeight == faceWeight && SameAxes(face, axes));
            if (existing is not null)
            {
                existing.Weights.Add(weight);
                continue;
            }

            var file = FindFile(stream, length);
            // A face whose bytes match no installed file is dropped, not returned without a path.
            if (file is not null)
            {
                faces.Add(new FaceBuilder(file.Value.Path, length, file.Value.Hash, faceIndex, faceWeight, axes, [weight]));
            }
        }

        return faces.Select(face => new ResolvedSystemFace(
            face.Path,
            face.Length,
            face.Hash,
            new BrokeredFontFace(
                family,
                face.Weights.ToArray(),
                face.FaceWeight,
                face.FaceIndex,
                face.Axes.Select(axis => (uint)axis.Axis).ToArray(),
                face.Axes.Select(axis => axis.Value).ToArray()))).ToArray();
    }

    /// <returns><see langword="null"/> when no installed file holds exactly these bytes.</returns>
    private (string Path, byte[] Hash)? FindFile(SKStreamAsset stream, long length)
    {
        // Only files with exactly the stream's length are ever opened for comparison.
        if (!FilesByLength().TryGetValue(length, out var candidates))
        {
            return null;
        }

        // Buffers are rented once per lookup and shared by every candidate; a rented array may be
        // longer than 64 KB, so only the first chunk bytes are used.
        var streamChunk = ArrayPool<byte>.Shared.Rent(CompareChunkBytes);
        var fileChunk = ArrayPool<byte>.Shared.Rent(CompareChunkBytes);
        try
        {
            foreach (var path in candidates)
            {
                var hash = HashIfSame(stream, path, length, streamChunk, fileChunk);
                if (hash is not null)
                {
                    return (path, hash);
                }
            }

            return null;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(streamChunk);
            ArrayPool<byte>.Shared.Return(fileChunk);
        }
    }

    /// <returns>Every file in the system fonts folders, keyed by its length before any file is opened.</returns>
    private Dictionary<long, List<string>> FilesByLength()
    {
        // The index is built once and never refreshed, so fonts installed later are not seen by
        // this instance.
        var existing = Volatile.Read(ref _filesByLength);
        if (existing is not null)
        {
            return existing;
        }

        var lengths = new Dictionary<long, List<string>>();
        foreach (var directory in _fontDirectories)
        {
            try
            {
                foreach (var file in new DirectoryInfo(directory).EnumerateFiles())
                {
                    // Reparse points and files over the size limit are left out, so links are
                    // never followed to other files.
                    if (file.Length > 0 && file.Length <= _maxFontBytes && (file.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        if (!lengths.TryGetValue(file.Length, out var paths))
                        {
                            paths = [];
                            lengths.Add(file.Length, paths);
                        }

                        paths.Add(file.FullName);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        // The first index to be published is the one every caller uses.
        return Interlocked.CompareExchange(ref _filesByLength, lengths, null) ?? lengths;
    }

    private sealed record FaceBuilder(
        string Path,
        long Length,
        byte[] Hash,
        int FaceIndex,
        int FaceWeight,
        SKFontVariationPositionCoordinate[] Axes,
        List<int> Weights);
}
