/*
 * Records and reads where an imported LED profile or rule set came from, stored as JSON inside the
 * profile's ExtensionData. StampProfile writes one object under "origin", while StampRuleSet
 * appends to an array under "ruleSetOrigins". Both copy the existing extension dictionary and
 * return a new profile via `with`, leaving the input's dictionary unchanged. TryReadProfile and
 * ReadRuleSets parse entries back through Read, which normalizes or drops malformed fields.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using SimOs.Content.Sharing;
using SimOs.Core.Led.Profiles;

namespace SimOs.Services.Sharing;

/// <summary>
/// Local file/catalog relationship of an imported LED profile or rule set. SHA-256 values normalize to lowercase hex; malformed present fields normalize to absent.
/// </summary>
public sealed record LedOriginRecord(string Source, Guid? CatalogItemId, int? CatalogVersion, string? PackageSha256, DateTimeOffset? ImportedAt)
{
    /// <summary>
    /// The attribute lets callers treat CatalogItemId and CatalogVersion as non-null after a true
    /// result. A null version fails the &gt;= 1 comparison, so IsCatalog is false.
    /// </summary>
    [MemberNotNullWhen(true, nameof(CatalogItemId), nameof(CatalogVersion))]
    public bool IsCatalog => Source is "catalog" && CatalogItemId is not null && CatalogVersion >= 1;

    /// <summary>
    /// Read fills this through ReadHash, so after parsing it is either null or 64 lowercase hex
    /// characters.
    /// </summary>
    public string? InstalledDocumentHash { get; init; }
    public string? License { get; init; }
    public string? Handle { get; init; }
}

public static class LedOrigins
{
    public const string ProfileKey = "origin";
    public const string RuleSetsKey = "ruleSetOrigins";
    internal const int MaxRuleSetOrigins = 200;
    private const int Sha256HexLength = 64;

    public static LedProfile StampProfile(
        LedProfile profile,
        ShareImportOrigin origin,
        string packageSha256,
        DateTimeOffset importedAt)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(origin);
        // Other extension keys are kept and any previous "origin" entry is replaced. The installed
        // document hash is computed only for catalog sources, from the profile as passed in.
        var data = new Dictionary<string, JsonElement>(profile.ExtensionData ?? new Dictionary<string, JsonElement>())
        {
            [ProfileKey] = Serialize(
                origin,
                packageSha256,
                importedAt,
                origin.Source == "catalog" ? ContentHashes.CanonicalLedProfileHash(profile) : null),
        };
        return profile with { ExtensionData = data };
    }

    public static LedProfile StampRuleSet(
        LedProfile profile,
        ShareImportOrigin origin,
        string packageSha256,
        DateTimeOffset importedAt)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(origin);
        List<JsonElement> origins = [];
        if (profile.ExtensionData is { } data &&
            data.TryGetValue(RuleSetsKey, out var values) &&
            values.ValueKind == JsonValueKind.Array)
        {
            foreach (var value in values.EnumerateArray())
            {
                // When the incoming origin has a catalog item id, older entries with the same id
                // are dropped, so re-importing replaces rather than duplicates. Entries that Read
                // cannot parse never match and are kept.
                if (origin.CatalogItemId is { } itemId &&
                    Read(value) is { } existing &&
                    existing.CatalogItemId == itemId)
                {
                    continue;
                }
                // Cloning detaches the element from the backing document of the enumerated array.
                origins.Add(value.Clone());
            }
        }
        // Rule set entries never carry an installed document hash.
        origins.Add(Serialize(origin, packageSha256, importedAt, installedDocumentHash: null));
        var bounded = new Dictionary<string, JsonElement>(profile.ExtensionData ?? new Dictionary<string, JsonElement>())
        {
            [RuleSetsKey] = JsonSerializer.SerializeToElement(origins.Skip(Math.Max(0, origins.Count - MaxRuleSetOrigins)).ToArray()),
        };
        return profile with { ExtensionData = bounded };
    }

    public static bool TryReadProfile(LedProfile profile, [NotNullWhen(true)] out LedOriginRecord? origin)
    {
        ArgumentNullException.ThrowIfNull(profile);
        origin = profile.ExtensionData is { } data &&
            data.TryGetValue(ProfileKey, out var value)
                ? Read(value)
                : null;
        return origin is not null;
    }

    public static IReadOnlyList<LedOriginRecord> ReadRuleSets(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.ExtensionData is not { } data ||
            !data.TryGetValue(RuleSetsKey, out var values) ||
            values.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<LedOriginRecord>();
        }
        List<LedOriginRecord> origins = [];
        // OfType removes the nulls from Read, so malformed entries are silently left out rather
        // than failing the read.
        origins.AddRange(values.EnumerateArray().Select(Read).OfType<LedOriginRecord>());
        return origins;
    }

    private static JsonElement Serialize(
        ShareImportOrigin origin,
        string packageSha256,
        DateTimeOffset importedAt,
        string? installedDocumentHash)
    {
        Dictionary<string, object?> value = new()
        {
            ["source"] = origin.Source,
        };
        // Item id and version are written only as a pair. If either is missing, neither appears.
        if (origin.CatalogItemId is { } id && origin.CatalogVersion is { } version)
        {
            value["catalogItemId"] = id.ToString("D", CultureInfo.InvariantCulture);
            value["catalogVersion"] = version;
        }
        if (origin.License is not null)
        {
            value["license"] = origin.License;
        }
        if (origin.Handle is not null)
        {
            value["handle"] = origin.Handle;
        }
        // The package hash is stored as given. Read later turns it into null unless it is exactly
        // 64 hex characters.
        value["packageSha256"] = packageSha256;
        // The round-trip "O" format keeps the offset, so TryParse in Read restores the same
        // instant.
        value["importedAt"] = importedAt.ToString("O", CultureInfo.InvariantCulture);
        if (installedDocumentHash is not null)
        {
            value["installedDocumentHash"] = installedDocumentHash;
        }
        return JsonSerializer.SerializeToElement(value);
    }

    private static LedOriginRecord? Read(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            ReadString(value, "source") is not { Length: > 0 } source)
        {
            return null;
        }
        // A missing or non-string property gives a null string, which fails the parse and yields
        // null.
        Guid? itemId = Guid.TryParseExact(
            ReadString(value, "catalogItemId"),
            "D",
            out var parsed)
                ? parsed
                : null;
        // Numbers that are not Int32 values, such as 2.5 or 3000000000, yield null.
        int? catalogVersion = value.TryGetProperty("catalogVersion", out var version) &&
            version.ValueKind == JsonValueKind.Number &&
            version.TryGetInt32(out var parsedVersion)
                ? parsedVersion
                : null;
        var package = ReadHash(value, "packageSha256");
        DateTimeOffset? imported = DateTimeOffset.TryParse(
            ReadString(value, "importedAt"),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsedImported)
                ? parsedImported
                : null;
        return new LedOriginRecord(source, itemId, catalogVersion, package, imported)
        {
            InstalledDocumentHash = ReadHash(value, "installedDocumentHash"),
            License = ReadString(value, "license"),
            Handle = ReadString(value, "handle"),
        };
    }

    private static string? ReadHash(JsonElement value, string name)
    {
        var result = ReadString(value, name);
        // A 64-character uppercase hex string is lowercased. A 63-character string, or one
        // containing "g", becomes null.
        return result is { Length: Sha256HexLength } && result.All(char.IsAsciiHexDigit) ? result.ToLowerInvariant() : null;
    }

    /// <summary>
    /// A property that exists but is not a JSON string, such as a number, reads as null.
    /// </summary>
    private static string? ReadString(JsonElement value, string name) =>
        value.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.String ? child.GetString() : null;
}
