/*
 * Turns an untrusted byte buffer into either a share package or a refusal code with a short
 * message; it never throws to the caller. `Read` sends ZIP-signed data to `ReadZip` and a JSON
 * object (optionally after a BOM) to `ReadPlainJson`. `ReadZip` sorts the archive entries, then
 * reads them in a fixed order: manifest, payload, license, assets. A single `aggregate` counter is
 * passed by `ref` through every capped read, so all decompressed bytes in one package count
 * against one 64 MiB budget. Inner failures throw `RefusalException`, which `Read` turns back into
 * a result.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.IO.Compression;

namespace SimOs.Content.Sharing;

/// <summary>Reads a plain dashboard JSON payload or a single-payload share ZIP package.</summary>
public static class SharePackageReader
{
    /// <summary>
    /// The second constructor argument makes invalid UTF-8 throw `DecoderFallbackException` instead
    /// of being replaced, and `Read` reports that as Malformed.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private static ReadOnlySpan<byte> Utf8Bom => [0xEF, 0xBB, 0xBF];
    private static ReadOnlySpan<byte> ZipMagic => [0x50, 0x4B, 0x03, 0x04];
    private static ReadOnlySpan<byte> Zip64LocatorMagic => [0x50, 0x4B, 0x06, 0x07];

    /// <summary>Reads a selected file of any kind and either returns the exact dashboard payload text or refuses.</summary>
    /// <returns>The package, or a refusal that contains only a local identifier and never the file.</returns>
    public static SharePackageReadResult Read(ReadOnlyMemory<byte> file, SharePackageKind expectedKind)
    {
        // An empty buffer is refused here, so the signature checks below always have at least one
        // byte to look at.
        if (file.Length == 0)
        {
            return Refuse(SharePackageRefusal.NotAPackage, "The file is empty.");
        }

        // The 16 MiB limit applies to the raw file before anything is parsed, whether it is ZIP or
        // plain JSON.
        if (file.Length > 16_777_216L)
        {
            return Refuse(SharePackageRefusal.TooLarge, "The file exceeds the size limit.");
        }

        try
        {
            // The ZIP signature is tested first, so a file that starts with it is never treated as
            // JSON.
            if (file.Span.StartsWith(ZipMagic))
            {
                return ReadZip(file, expectedKind);
            }

            // The BOM is dropped only to find the first character and to decode the text;
            // `ReadPlainJson` still gets the untouched `file` to hash.
            ReadOnlyMemory<byte> body = file.Span.StartsWith(Utf8Bom) ? file[Utf8Bom.Length..] : file;
            // `FirstNonWhitespace` returns 0 for all-whitespace input, and 0 never equals '{', so
            // such a file is refused as NotAPackage.
            return FirstNonWhitespace(body.Span) == (byte)'{'
                ? ReadPlainJson(file, body, expectedKind)
                : Refuse(SharePackageRefusal.NotAPackage, "The file is not a share package.");
        }
        catch (RefusalException ex)
        {
            // `FoundKind` is copied so a wrong-kind refusal can tell the caller which kind the
            // package actually holds.
            return Refuse(ex.Refusal, ex.Message) with { FoundKind = ex.FoundKind };
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException or JsonException or DecoderFallbackException or ArgumentException)
        {
            // Only this listed set of parser and stream exceptions becomes Malformed; any other
            // exception type propagates to the caller.
            return Refuse(SharePackageRefusal.Malformed, "The package is damaged.");
        }
    }

    // The dashboard export format that existed before share packages.
    private static SharePackageReadResult ReadPlainJson(ReadOnlyMemory<byte> file, ReadOnlyMemory<byte> body, SharePackageKind expectedKind)
    {
        // A plain JSON export can only be a dashboard, so a default or Dashboard request is the
        // only one accepted.
        if (expectedKind != default(SharePackageKind) && expectedKind != SharePackageKind.Dashboard)
        {
            return Refuse(SharePackageRefusal.UnsupportedKind, "This kind is not supported yet.");
        }

        // The 8 MiB payload limit matches the cap that `ReadZip` uses for packaged payloads.
        if (body.Length > 8_388_608)
        {
            return Refuse(SharePackageRefusal.TooLarge, "The payload exceeds the size limit.");
        }

        string payload = DecodePayload(body.Span);
        // The plain form has no manifest, so `Manifest` is null, and the hash covers the whole
        // file including any BOM.
        return new SharePackageReadResult(new SharePackage(null, payload, ContentHashes.Sha256Hex(file.Span)), null, null);
    }

    private static SharePackageReadResult ReadZip(ReadOnlyMemory<byte> file, SharePackageKind expectedKind)
    {
        // The raw end record is inspected before `ZipArchive` opens the data, so bad headers are
        // refused without building the entry list.
        int endRecord = FindEndRecord(file.Span);
        // A Zip64 end-of-central-directory locator is 20 bytes long and sits just before the end
        // record, so its signature is checked at offset −20.
        if (endRecord >= 20 && file.Span.Slice(endRecord - 20, 4).SequenceEqual(Zip64LocatorMagic))
        {
            return Refuse(SharePackageRefusal.Malformed, "The package uses Zip64 records.");
        }

        // Offset 10 of the end record holds the 16-bit total entry count. A claim above 64 is
        // refused at this point.
        if (endRecord >= 0 && BitConverter.ToUInt16(file.Span.Slice(endRecord + 10, 2)) > 64)
        {
            return Refuse(SharePackageRefusal.Malformed, "The package has too many entries.");
        }

        using MemoryStream stream = OpenReadOnly(file);
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        // The same limit is checked again against the entries the archive actually parsed.
        if (archive.Entries.Count > 64)
        {
            return Refuse(SharePackageRefusal.Malformed, "The package has too many entries.");
        }

        string payloadName = SharePackageNames.PayloadEntry(expectedKind);
        // The set stores upper-cased names, so "Manifest.json" and "manifest.json" count as a
        // duplicate even though later matching is case-sensitive.
        HashSet<string> seen = new(StringComparer.Ordinal);
        Dictionary<string, ZipArchiveEntry> assetEntries = new(StringComparer.Ordinal);
        ZipArchiveEntry? manifestEntry = null;
        ZipArchiveEntry? payloadEntry = null;
        ZipArchiveEntry? licenseEntry = null;
        int otherPayloadCount = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string name = entry.FullName;
            bool isAsset = name.StartsWith("assets/", StringComparison.Ordinal);
            string bareName = isAsset ? name["assets/".Length..] : name;
            // A directory entry such as "assets/" leaves an empty bare name and is refused.
            // Top-level names may not contain any separator, and asset names also may not start
            // with a dot.
            if (bareName.Length == 0 || bareName.Contains('/') || bareName.Contains('\\') || (isAsset && bareName.StartsWith('.')))
            {
                return Refuse(SharePackageRefusal.Malformed, "An entry name contains a path separator.");
            }

            if (!seen.Add(name.ToUpperInvariant()))
            {
                return Refuse(SharePackageRefusal.Malformed, "The package has a duplicate entry.");
            }

            if (isAsset)
            {
                // Asset bytes are never extracted and their names never become file paths.
                assetEntries.Add(name, entry);
            }
            else if (name == "manifest.json")
            {
                manifestEntry = entry;
            }
            else if (name == payloadName)
            {
                payloadEntry = entry;
            }
            else if (SharePackageNames.IsOtherPayload(name, payloadName))
            {
                // Another kind's payload is only counted, not refused here; the check after the
                // loop decides whether it is allowed.
                otherPayloadCount++;
            }
            else if (name == "license.json")
            {
                licenseEntry = entry;
            }
            else
            {
                // Any name that matches none of the known roles is refused, so the accepted entry
                // set is closed.
                return Refuse(SharePackageRefusal.Malformed, "The package has an unexpected entry.");
            }
        }

        // A manifest is required. Another kind's payload may appear at most once and never next to
        // this kind's payload.
        if (manifestEntry is null || (payloadEntry is not null && otherPayloadCount > 0) || otherPayloadCount > 1)
        {
            return Refuse(SharePackageRefusal.Malformed, "The package entries are not valid.");
        }

        long aggregate = 0;
        // The manifest is parsed before the missing-payload check. A package whose manifest names
        // another kind therefore ends as WrongKind with `FoundKind` set, not as Malformed.
        SharePackageManifest manifest = ParseManifest(ReadCapped(manifestEntry, 65_536, ref aggregate), expectedKind);

        if (payloadEntry is null)
        {
            return Refuse(SharePackageRefusal.Malformed, "The package is missing its payload.");
        }

        // Deflate entries are already inflated by `ZipArchive`, so only a manifest codec of
        // "brotli" needs a second decompression step.
        byte[] payloadBytes = manifest.Codec == "brotli"
            ? ReadBrotliCapped(payloadEntry, 8_388_608, ref aggregate)
            : ReadCapped(payloadEntry, 8_388_608, ref aggregate);
        ReadOnlySpan<byte> span = payloadBytes;
        // A BOM inside the payload is stripped before strict decoding, the same way as on the
        // plain path.
        string payload = DecodePayload(span.StartsWith(Utf8Bom) ? span[Utf8Bom.Length..] : span);
        SharePackageLicense? license = licenseEntry is null ? null : ReadLicense(licenseEntry, ref aggregate);
        IReadOnlyList<SharePackageAsset> assets = ReadAssets(manifest, assetEntries, ref aggregate);
        // The package hash covers the whole ZIP file, not the payload alone.
        return new SharePackageReadResult(new SharePackage(manifest, payload, ContentHashes.Sha256Hex(file.Span)) { Assets = assets }, null, null) { License = license };
    }

    private static SharePackageLicense ReadLicense(ZipArchiveEntry entry, ref long aggregate)
    {
        // License data is capped at 16 KiB and counts toward the shared aggregate. A parse failure
        // carries the parser's own detail text as the refusal message.
        if (!SharePackageLicense.TryParse(ReadCapped(entry, 16_384, ref aggregate), out SharePackageLicense? license, out string detail))
        {
            throw new RefusalException(SharePackageRefusal.InvalidLicense, detail);
        }

        return license!;
    }

    private static IReadOnlyList<SharePackageAsset> ReadAssets(SharePackageManifest manifest, Dictionary<string, ZipArchiveEntry> assetEntries, ref long aggregate)
    {
        IReadOnlyList<SharePackageAssetEntry> declared = manifest.Assets ?? Array.Empty<SharePackageAssetEntry>();
        // Assets are refused on non-dashboard kinds only when at least one is declared.
        if (declared.Count > 0 && manifest.Kind != SharePackageKind.Dashboard)
        {
            throw new RefusalException(SharePackageRefusal.Malformed, "Only dashboards carry assets.");
        }

        // Equal counts mean no archive asset is left undeclared once each declaration has found
        // its own entry below.
        if (declared.Count != assetEntries.Count)
        {
            throw new RefusalException(SharePackageRefusal.Malformed, "The asset inventory does not match the archive.");
        }

        List<SharePackageAsset> assets = new(declared.Count);
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (SharePackageAssetEntry declaration in declared)
        {
            // Every declaration must: be non-null, have a valid id, have a hash equal to its id,
            // have an id not seen before, use a known media type, and have the exact path derived
            // from its id and media type.
            if (declaration is null
                || !SharePackageAssets.IsAssetId(declaration.Id)
                || declaration.Sha256 != declaration.Id
                || !ids.Add(declaration.Id)
                || !SharePackageAssets.TryGetExtension(declaration.MediaType, out _)
                || declaration.Path != SharePackageAssets.PathFor(declaration.Id, declaration.MediaType)
                || !assetEntries.TryGetValue(declaration.Path, out ZipArchiveEntry? entry))
            {
                throw new RefusalException(SharePackageRefusal.Malformed, "An asset declaration is not valid.");
            }

            // A declared length must be between 1 byte and 16 MiB; this also keeps the `int` cast
            // below in range.
            if (declaration.Length <= 0 || declaration.Length > 16_777_216L)
            {
                throw new RefusalException(SharePackageRefusal.TooLarge, "An asset exceeds the size limit.");
            }

            // Using the declared length as the cap means a longer entry is refused during the
            // read. An entry that is too short is caught by the length comparison that follows.
            byte[] data = ReadCapped(entry, (int)declaration.Length, ref aggregate);
            if (data.Length != declaration.Length || ContentHashes.Sha256Hex(data) != declaration.Id)
            {
                throw new RefusalException(SharePackageRefusal.Malformed, "An asset does not match its declaration.");
            }

            assets.Add(new SharePackageAsset(declaration.Id, declaration.MediaType, data));
        }

        return assets;
    }

    // The end record is 22 bytes plus an optional comment of up to 65,535 bytes at the end.
    private static int FindEndRecord(ReadOnlySpan<byte> file)
    {
        // The search starts at the last offset where a 22-byte record fits. It walks back over at
        // most 65,535 comment bytes and stops at offset 0 on short files.
        int stop = Math.Max(0, file.Length - 22 - ushort.MaxValue);
        for (int offset = file.Length - 22; offset >= stop; offset--)
        {
            if (file[offset] == 0x50 && file[offset + 1] == 0x4B && file[offset + 2] == 0x05 && file[offset + 3] == 0x06)
            {
                return offset;
            }
        }

        // If no signature is found, −1 is returned; `ReadZip` then skips both header checks and
        // leaves the judgement to `ZipArchive`.
        return -1;
    }

    private static SharePackageManifest ParseManifest(byte[] bytes, SharePackageKind expectedKind)
    {
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new RefusalException(SharePackageRefusal.Malformed, "The manifest is not an object.");
        }

        if (!root.TryGetProperty("format", out JsonElement format)
            || format.ValueKind != JsonValueKind.String
            || format.GetString() != "simos-share")
        {
            throw new RefusalException(SharePackageRefusal.NotAPackage, "The manifest is not a simOS share manifest.");
        }

        // A missing or non-integer `formatVersion` is not checked at all. Only an integer other
        // than 1 is refused: values above 1 as NewerFormat, values below 1 as Malformed.
        if (root.TryGetProperty("formatVersion", out JsonElement version) && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out int foundVersion))
        {
            if (foundVersion > 1)
            {
                throw new RefusalException(SharePackageRefusal.NewerFormat, "The package was made by a newer version.");
            }

            if (foundVersion < 1)
            {
                throw new RefusalException(SharePackageRefusal.Malformed, "The format version is not valid.");
            }
        }

        // Pre-v1 writers omit codec; only a present, unsupported codec indicates a newer reader is needed.
        if (root.TryGetProperty("codec", out JsonElement codec)
            && (codec.ValueKind != JsonValueKind.String
                || codec.GetString() is not ("deflate" or "brotli")))
        {
            throw new RefusalException(SharePackageRefusal.NewerFormat, "The package uses an unsupported codec.");
        }

        // Matching against the declared enum names is exact and case-sensitive. This keeps
        // `Enum.Parse` below from accepting numeric strings or other casings.
        if (!root.TryGetProperty("kind", out JsonElement kindElement)
            || kindElement.ValueKind != JsonValueKind.String
            || !Array.Exists(Enum.GetNames<SharePackageKind>(), name => name == kindElement.GetString()))
        {
            throw new RefusalException(SharePackageRefusal.UnsupportedKind, "The package kind is not recognized.");
        }

        SharePackageKind found = Enum.Parse<SharePackageKind>(kindElement.GetString()!);
        if (found != expectedKind)
        {
            throw new RefusalException(SharePackageRefusal.WrongKind, "The package holds a different kind of content.") { FoundKind = found };
        }

        // The typed manifest is deserialized only after the raw checks, using the writer's
        // serializer options so both directions agree on property names.
        SharePackageManifest manifest = JsonSerializer.Deserialize<SharePackageManifest>(bytes, SharePackageWriter.ManifestOptions)
            ?? throw new RefusalException(SharePackageRefusal.Malformed, "The manifest is empty.");
        return manifest.Capabilities.Any(capability => capability is null)
            ? throw new RefusalException(SharePackageRefusal.Malformed, "A capability is empty.")
            : manifest;
    }

    /// <summary>
    /// Returns the original decoded text, not a re-serialized copy, so the exact payload characters
    /// reach the caller.
    /// </summary>
    private static string DecodePayload(ReadOnlySpan<byte> bytes)
    {
        string text = StrictUtf8.GetString(bytes);
        using JsonDocument document = JsonDocument.Parse(text);
        return document.RootElement.ValueKind == JsonValueKind.Object
            ? text
            : throw new RefusalException(SharePackageRefusal.Malformed, "The payload is not an object.");
    }

    /// <summary>Reads one entry with a cap on each entry and on the package as a whole, refusing any data that does not match its recorded CRC.</summary>
    private static byte[] ReadCapped(ZipArchiveEntry entry, int cap, ref long aggregate)
    {
        // `entry.Length` is the size the archive records, so an oversized entry is refused before
        // any bytes are decompressed.
        if (entry.Length > cap)
        {
            throw new RefusalException(SharePackageRefusal.TooLarge, "An entry exceeds the size limit.");
        }

        using Stream stream = entry.Open();
        using MemoryStream result = new();
        byte[] buffer = ArrayPool<byte>.Shared.Rent(81_920);
        try
        {
            long length = 0;
            uint crc = 0;
            while (true)
            {
                // Asking for one byte more than the remaining cap detects overflow. With a cap of
                // 65,536 and 65,536 bytes already read, `wanted` is 1, and any byte that arrives
                // makes `length` 65,537 and triggers a refusal.
                int wanted = (int)Math.Min(buffer.Length, cap - length + 1);
                int read = stream.Read(buffer, 0, wanted);
                if (read == 0)
                {
                    break;
                }

                length += read;
                aggregate += read;
                // The 64 MiB aggregate limit is checked on every chunk, so a package made of many
                // entries that are each under their own cap still stops early.
                if (length > cap || aggregate > 67_108_864L)
                {
                    throw new RefusalException(SharePackageRefusal.TooLarge, "An entry exceeds the size limit.");
                }

                crc = SharePackageCrc32.Update(crc, buffer.AsSpan(0, read));
                result.Write(buffer, 0, read);
            }

            // The CRC is compared only after the stream ends, because it covers the complete entry
            // data.
            if (crc != entry.Crc32)
            {
                throw new RefusalException(SharePackageRefusal.Malformed, "An entry does not match its checksum.");
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        return result.ToArray();
    }

    private static byte[] ReadBrotliCapped(ZipArchiveEntry entry, int cap, ref long aggregate)
    {
        // Compressed bytes are counted in this local total, so only decompressed output adds to
        // the caller's aggregate. The compressed cap is the largest size Brotli can produce for an
        // 8 MiB input.
        long compressedAggregate = 0;
        using MemoryStream compressedStream = new(ReadCapped(entry, BrotliEncoder.GetMaxCompressedLength(cap), ref compressedAggregate), false);
        using BrotliStream brotli = new(compressedStream, CompressionMode.Decompress);
        using MemoryStream result = new();
        byte[] buffer = ArrayPool<byte>.Shared.Rent(81_920);
        try
        {
            long length = 0;
            while (true)
            {
                // This uses the same one-extra-byte read as `ReadCapped` to detect output beyond
                // the cap.
                int wanted = (int)Math.Min(buffer.Length, cap - length + 1);
                int read;
                try
                {
                    read = brotli.Read(buffer, 0, wanted);
                }
                catch (InvalidOperationException)
                {
                    // Corrupt Brotli data is turned into a Malformed refusal here, because
                    // `InvalidOperationException` is not in the exception list handled by `Read`.
                    throw new RefusalException(SharePackageRefusal.Malformed, "The payload is not a valid Brotli stream.");
                }

                if (read == 0)
                {
                    break;
                }

                length += read;
                aggregate += read;
                if (length > cap || aggregate > 67_108_864L)
                {
                    throw new RefusalException(SharePackageRefusal.TooLarge, "An entry exceeds the size limit.");
                }

                result.Write(buffer, 0, read);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        return result.ToArray();
    }

    /// <summary>
    /// When the memory is backed by an array, the stream wraps that array directly without copying.
    /// Either way, the stream is created non-writable.
    /// </summary>
    private static MemoryStream OpenReadOnly(ReadOnlyMemory<byte> file)
        => MemoryMarshal.TryGetArray(file, out ArraySegment<byte> segment) && segment.Array is not null
            ? new MemoryStream(segment.Array, segment.Offset, segment.Count, false)
            : new MemoryStream(file.ToArray(), false);

    private static byte FirstNonWhitespace(ReadOnlySpan<byte> span)
    {
        foreach (byte value in span)
        {
            // The four characters skipped here are exactly the whitespace characters JSON allows
            // before a value.
            if (value is not ((byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' '))
            {
                return value;
            }
        }

        return 0;
    }

    /// <summary>
    /// Every refusal has a null package and a detail string, so callers can test `Package` or
    /// `Refusal` to tell success from failure.
    /// </summary>
    private static SharePackageReadResult Refuse(SharePackageRefusal refusal, string detail)
        => new(null, refusal, detail);

    /// <summary>
    /// Only the two-argument constructor sets `Refusal`; the other constructors leave it at the
    /// enum's default value.
    /// </summary>
    private sealed class RefusalException : Exception
    {
        public RefusalException()
        {
        }

        public RefusalException(string message) : base(message)
        {
        }

        public RefusalException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public RefusalException(SharePackageRefusal refusal, string message) : base(message)
            => Refusal = refusal;

        public SharePackageRefusal Refusal { get; }

        /// <summary>
        /// This is set only when a manifest names a kind other than the one expected.
        /// </summary>
        public SharePackageKind? FoundKind { get; init; }
    }
}

/// <summary>A read share package: the canonical payload text and the identifier that names it.</summary>
public sealed record SharePackage(SharePackageManifest? Manifest, string PayloadJson, string PackageSha256)
{
    /// <summary>
    /// Defaults to an empty list, so plain JSON reads and packages without assets never expose
    /// null.
    /// </summary>
    public IReadOnlyList<SharePackageAsset> Assets { get; init; } = Array.Empty<SharePackageAsset>();
}

/// <summary>
/// Every result built in this file sets exactly one of `Package` and `Refusal`.
/// </summary>
public sealed record SharePackageReadResult(SharePackage? Package, SharePackageRefusal? Refusal, string? Detail)
{
    public SharePackageKind? FoundKind { get; init; }

    /// <summary>
    /// A license is attached only when the archive contains a "license.json" entry that parsed
    /// successfully.
    /// </summary>
    public SharePackageLicense? License { get; init; }
}
