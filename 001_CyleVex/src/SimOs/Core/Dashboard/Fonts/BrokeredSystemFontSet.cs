using SimOs.Core.Dashboard.Isolation;
using SkiaSharp;

namespace SimOs.Core.Dashboard.Fonts;

/// <summary>
/// Holds system font families keyed case-insensitively under one lock; families reach it either
/// from host-supplied files through Add or from the resolver on a Match miss.
/// </summary>
internal sealed class BrokeredSystemFontSet
{
    public const int MaxFamilies = 64;
    /// <summary>
    /// 128 MiB, counted as the raw file bytes of each loaded family, not the decoded typefaces.
    /// </summary>
    public const long MaxLoadedBytes = 128L * 1024 * 1024;

    /// <summary>
    /// Once this many names are remembered as unresolved, the whole set is cleared rather than
    /// trimmed, so a name may be looked up again later.
    /// </summary>
    private const int MaxUnresolvedNames = 256;

    private readonly ISystemFontFiles? _resolver;
    private readonly object _gate = new();
    private readonly Dictionary<string, Family> _families = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _unresolved = new(StringComparer.OrdinalIgnoreCase);
    private long _loadedBytes;
    /// <summary>
    /// A monotonic counter stamped onto a family on each match; a lower stamp means less recently
    /// used.
    /// </summary>
    private long _uses;

    public BrokeredSystemFontSet() { }

    public BrokeredSystemFontSet(ISystemFontFiles resolver)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    /// Raised after a load dropped least recently used families to admit a new one.
    public Action? FamiliesDropped { get; set; }

    public int FamilyCount { get { lock (_gate) return _families.Count; } }

    /// The document's text families that name a system font the local worker can resolve, in first-occurrence order.
    public IEnumerable<string> Admit(IReadOnlyList<string> families) {
        ArgumentNullException.ThrowIfNull(families);
        if (_resolver == null) {
            // Without a resolver the worker has no notion of which families are installed, so admission reduces to the bound
            // of 8 names.
            return families.Take(8);
        }
        // 33554432 is 32 MiB, the same per-file cap LoadFamily and AddLocked apply to font bytes.
        return SystemFontSelection
            .Select(families, _resolver, 33554432L, 8, null)
            .Select(family => family.Family);
    }

    /// Brokers the faces of one host-supplied font file; a face that does not validate is rejected on its own. Returns the
    /// number of accepted faces.
    public int Add(BrokeredFontFile file, ICollection<string> rejections)
    {
        ArgumentNullException.ThrowIfNull(rejections);
        lock (_gate)
        {
            return AddLocked(file, rejections);
        }
    }

    /// Matches a text family at a weight: the face that realizes the rounded weight, and whether that face's own weight is
    /// the exact request.
    public (SKTypeface? typeface, bool exact) Match(string family, int weight, IReadOnlySet<string>? keep = null)
    {
        lock (_gate)
        {
            if (_families.TryGetValue(family, out var resident)) {
                resident.LastUse = ++_uses;
                return Lookup(resident, weight);
            }
            if (_resolver == null || !BrokeredFontRules.IsAcceptableFamilyName(family) || _unresolved.Contains(family)) {
                return (null, false);
            }
        }
        // Reading a face does not need the lock, and must not hold it.
        var loaded = LoadFamily(_resolver, family);
        var dropped = false;
        (SKTypeface? typeface, bool exact) result;
        lock (_gate)
        {
            // Another caller loaded this family while the lock was released; its copy is used and
            // this load is disposed below.
            if (_families.TryGetValue(family, out var raced)) {
                raced.LastUse = ++_uses;
                result = Lookup(raced, weight);
            }
            else {
                if (loaded == null)
                {
                    // Negative results are remembered, bounded, so the system catalog is not rescanned for every glyph.
                    if (_unresolved.Count >= MaxUnresolvedNames) {
                        _unresolved.Clear();
                    }
                    _unresolved.Add(family);
                    return (null, false);
                }
                // Families the current document names are kept, so a family is never dropped out from under it.
                dropped = MakeRoom(loaded.Bytes, keep);
                loaded.LastUse = ++_uses;
                _families.Add(family, loaded);
                _loadedBytes += loaded.Bytes;
                GC.AddMemoryPressure(loaded.Bytes);
                // Ownership has moved to the dictionary; clearing the local keeps the dispose
                // below from releasing a resident family.
                loaded = null;
                result = Lookup(_families[family], weight);
            }
        }
        loaded?.Dispose();
        if (dropped) {
            // Invoked after the lock is released, so a handler that calls back into this set
            // cannot deadlock.
            FamiliesDropped?.Invoke();
        }
        return result;
    }

    /// Loads every face of a family the resolver finds, skipping whatever does not validate; returns null when no face
    /// loads. Each file is read once and its bytes are copied for all the faces it holds.
    private static Family? LoadFamily(ISystemFontFiles resolver, string family)
    {
        var loaded = new Family();
        foreach (var group in resolver.Resolve(family)
            .GroupBy(face => (face.Path.ToUpperInvariant(), Convert.ToHexString(face.Hash))))
        {
            var bytes = resolver.Read(group.First());
            // A file that cannot be read, is over 32 MiB or lacks a font signature is skipped
            // whole; other files can still supply faces.
            if (bytes == null || bytes.Length > 33554432 || !BrokeredFontRules.HasFontSignature(bytes)) {
                continue;
            }
            using var data = SKData.CreateCopy(bytes);
            var present = false;
            foreach (var resolved in group)
            {
                var candidate = resolved.Face;
                // A face whose every weight is already mapped adds nothing; where weights overlap,
                // the face loaded first keeps them through TryAdd.
                if (Validate(candidate) != null || candidate.Weights.All(loaded.Faces.ContainsKey)) {
                    continue;
                }
                var typeface = Load(data, candidate);
                if (typeface == null) {
                    continue;
                }
                loaded.Typefaces.Add(typeface);
                foreach (var weight in candidate.Weights) {
                    loaded.Faces.TryAdd(weight, new Face(typeface, candidate.FaceWeight));
                }
                present = true;
            }
            if (present) {
                // Only files that supplied at least one typeface count toward the family's bytes.
                loaded.Bytes += bytes.Length;
            }
        }
        if (loaded.Faces.Count > 0) {
            return loaded;
        }
        loaded.Dispose();
        return null;
    }

    /// A face is accepted for its whole weight mapping or not at all.
    private static string? Validate(BrokeredFontFace face)
    {
        if (face == null || !BrokeredFontRules.IsAcceptableFamilyName(face.Family)) {
            return "a system font face names a family that is not acceptable";
        }
        // Between 1 and 17 weights, each a brokered weight.
        if (face.Weights is not { Length: > 0 } weights || weights.Length > 17 || !weights.All(BrokeredFontRules.IsBrokeredWeight)) {
            return $"a face of the system font family '{face.Family}' maps weights that are not brokered weights";
        }
        // The face index must fit in a byte, and the axis tags and values must be paired, with at
        // most 16 of them.
        if (face.FaceIndex is < 0 or > byte.MaxValue || face.AxisTags == null || face.AxisValues == null
            || face.AxisTags.Length != face.AxisValues.Length || face.AxisTags.Length > 16) {
            return $"a face of the system font family '{face.Family}' has a face index or variation axes that are not acceptable";
        }
        return null;
    }

    /// Realizes one validated face, applying its variation axes through a variation clone; the unvaried face is kept when
    /// the clone fails.
    private static SKTypeface? Load(SKData data, BrokeredFontFace face)
    {
        var source = SKTypeface.FromData(data, face.FaceIndex);
        if (source == null || face.AxisTags.Length == 0) {
            return source;
        }
        var coordinates = new SKFontVariationPositionCoordinate[face.AxisTags.Length];
        for (var index = 0; index < coordinates.Length; index++) {
            coordinates[index] = new SKFontVariationPositionCoordinate { Axis = (SKFourByteTag)face.AxisTags[index], Value = face.AxisValues[index] };
        }
        var cloned = source.Clone(coordinates);
        if (cloned == null) {
            return source;
        }
        // The clone holds its own reference, so the unvaried source can be released once the clone
        // succeeds.
        source.Dispose();
        return cloned;
    }

    /// Drops least recently matched families until the loaded set is back within its budget, without displacing a family
    /// the current document needs.
    private bool MakeRoom(long bytes, IReadOnlySet<string>? keep)
    {
        var dropped = false;
        // With 64 families resident the loop drops one before adding another, so the count stays
        // at or below MaxFamilies.
        while (_families.Count > 0 && (_families.Count >= MaxFamilies || _loadedBytes + bytes > MaxLoadedBytes)) {
            KeyValuePair<string, Family>? victim = null;
            foreach (var entry in _families) {
                if (keep != null && keep.Contains(entry.Key)) {
                    continue;
                }
                if (victim is not { Value: var oldest } || entry.Value.LastUse < oldest.LastUse) {
                    victim = entry;
                }
            }
            // When every resident family is kept, nothing is dropped and the new family is
            // admitted over budget.
            if (victim is not { Key: var name, Value: var released }) {
                break;
            }
            _families.Remove(name);
            _loadedBytes -= released.Bytes;
            if (released.Bytes > 0) {
                GC.RemoveMemoryPressure(released.Bytes);
            }
            released.Dispose();
            dropped = true;
        }
        return dropped;
    }

    private static (SKTypeface? typeface, bool exact) Lookup(Family family, int weight)
    {
        // The rounded weight maps to a face or to nothing.
        return family.Faces.TryGetValue(BrokeredFontRules.RoundWeight(weight), out var face)
            ? (face.Typeface, face.FaceWeight == weight)
            : (null, false);
    }

    /// <summary>
    /// Faces added here do not go into _loadedBytes or memory pressure and carry LastUse 0, so
    /// MakeRoom takes them first once the budget is exceeded.
    /// </summary>
    private int AddLocked(BrokeredFontFile file, ICollection<string> rejections)
    {
        if (file?.Bytes == null || file.Faces == null || file.Bytes.Length > 33554432
            || !BrokeredFontRules.HasFontSignature(file.Bytes))
        {
            rejections.Add("a system font file is not a font file within the size limit");
            return 0;
        }
        SKData? data = null;
        var loaded = 0;
        try {
            foreach (var face in file.Faces) {
                var problem = Validate(face);
                if (problem != null) {
                    rejections.Add(problem);
                    continue;
                }
                _families.TryGetValue(face.Family, out var existing);
                if (existing != null && face.Weights.All(existing.Faces.ContainsKey)) {
                    continue;
                }
                if (existing == null && _families.Count >= MaxFamilies) {
                    rejections.Add($"the system font family '{face.Family}' exceeds the {MaxFamilies} families the worker holds");
                    continue;
                }
                // The file bytes are copied at most once, and only if some face needs loading; the
                // finally releases that copy whatever happens to the faces.
                data ??= SKData.CreateCopy(file.Bytes);
                var typeface = Load(data, face);
                if (typeface == null) {
                    rejections.Add($"a face of the system font family '{face.Family}' could not be loaded");
                    continue;
                }
                if (existing == null) {
                    existing = new Family();
                    _families.Add(face.Family, existing);
                }
                existing.Typefaces.Add(typeface);
                foreach (var weight in face.Weights) {
                    existing.Faces.TryAdd(weight, new Face(typeface, face.FaceWeight));
                }
                loaded++;
            }
        }
        finally {
            data?.Dispose();
        }
        return loaded;
    }

    /// A typeface and the weight it realizes.
    private readonly record struct Face(SKTypeface Typeface, int FaceWeight);

    private sealed class Family : IDisposable
    {
        public Dictionary<int, Face> Faces { get; } = new();
        /// <summary>
        /// Every typeface the family owns, including ones whose weights were all taken by earlier
        /// faces; disposing the family releases each of them.
        /// </summary>
        public List<SKTypeface> Typefaces { get; } = new();
        public long Bytes { get; set; }
        /// The match count at the family's last use, the eviction order under the memory budget.
        public long LastUse { get; set; }

        public void Dispose() { foreach (var typeface in Typefaces) {
                typeface.Dispose();
            } }
    }
}

/// One face of a system font family as the resolver found it: its file's path, length and hash, and the face within that
/// file.
internal sealed record ResolvedSystemFace(
    string Path,
    long Length,
    byte[] Hash,
    BrokeredFontFace Face
);
