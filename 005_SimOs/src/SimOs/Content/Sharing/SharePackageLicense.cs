/*
 * Holds a package's license id and derivation list, checks them, and reads them from raw license
 * JSON bytes. TryParse checks the JSON shape, builds each derivation entry through
 * TryParseBasedOn, and then runs the built record through Validate, so parsed and constructed
 * licenses meet the same rules. Problems come back as a message rather than an exception. Options
 * sets camel-case naming and drops null values.
 */
namespace SimOs.Content.Sharing;

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

/// <summary>
/// Frozen redistribution terms of a package; <c>license.json</c> carries the same fields.
/// </summary>
public sealed record SharePackageLicense
{
    public SharePackageLicense(string? License, IReadOnlyList<SharePackageBasedOn>? BasedOn)
    {
        this.License = License;
        this.BasedOn = BasedOn;
    }

    public const string CcBy40 = "cc-by-4.0";
    public const string CcByNc40 = "cc-by-nc-4.0";
    public const string CcByNd40 = "cc-by-nd-4.0";
    /// <summary>SimOS's free-form all-rights-reserved marker.</summary>
    public const string AllRightsReserved = "arr";

    public const int MaxBasedOn = 16;
    public const int MaxNameLength = 64;
    public const int MaxHandleLength = 20;

    /// <summary>
    /// Validate compares against these with ordinal, case-sensitive string equality, so "CC-BY-4.0"
    /// is rejected.
    /// </summary>
    private static readonly string[] KnownIds = [CcBy40, CcByNc40, CcByNd40, AllRightsReserved];

    public string? License { get; init; }
    public IReadOnlyList<SharePackageBasedOn>? BasedOn { get; init; }

    public void Deconstruct(out string? License, out IReadOnlyList<SharePackageBasedOn>? BasedOn)
    {
        License = this.License;
        BasedOn = this.BasedOn;
    }

    /// <summary>Returns the first structural problem, or null when the license is valid.</summary>
    public string? Validate()
    {
        // The id is checked first, so a license with both a bad id and a bad list reports only the
        // id.
        if (License is null || Array.IndexOf(KnownIds, License) < 0)
        {
            return "The license is not recognized.";
        }

        // A null list is an error, but an empty list passes. TryParse always supplies a list, so
        // JSON without "basedOn" gives an empty list and is valid.
        if (BasedOn is null)
        {
            return "The license has no derivation list.";
        }

        // Sixteen entries are allowed and seventeen are rejected.
        if (BasedOn!.Count > MaxBasedOn)
        {
            return "The license lists too many source items.";
        }

        foreach (var item in BasedOn)
        {
            // One bad entry fails the whole license. Examples: a version of 0, or a handle of 21
            // characters.
            if (item is null || item.CatalogItemId == Guid.Empty || item.CatalogVersion < 1
                || item.Name is null || item.Name.Length > MaxNameLength || item.Handle is null || item.Handle.Length > MaxHandleLength)
            {
                return "A source item in the license is not valid.";
            }
        }

        return null;
    }

    /// <summary>License text is opaque UTF-8 JSON: invalid bytes are a normal invalid-license state, not an exception.</summary>
    internal static bool TryParse(ReadOnlySpan<byte> bytes, out SharePackageLicense? license, out string? error)
    {
        license = null;
        try
        {
            // ToArray copies the span into an array, which JsonDocument.Parse accepts. The using
            // disposes the document once parsing ends.
            using var document = JsonDocument.Parse(bytes.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = "The license is not an object.";
                return false;
            }
            if (!root.TryGetProperty("license", out var licenseElement) || licenseElement.ValueKind != JsonValueKind.String)
            {
                error = "The license id is missing.";
                return false;
            }
            var baseElements = new List<SharePackageBasedOn>();
            if (root.TryGetProperty("basedOn", out var basedOnElement))
            {
                if (basedOnElement.ValueKind != JsonValueKind.Array)
                {
                    error = "The derivation list is not an array.";
                    return false;
                }
                // The array length is checked before any entry is parsed, so an oversized list
                // fails without reading its items.
                if (basedOnElement.GetArrayLength() > MaxBasedOn)
                {
                    error = "The license lists too many source items.";
                    return false;
                }
                foreach (var item in basedOnElement.EnumerateArray())
                {
                    // Parsing stops at the first malformed entry, and later entries are never
                    // examined.
                    if (!TryParseBasedOn(item, out var source))
                    {
                        error = "A source item in the license is not valid.";
                        return false;
                    }
                    baseElements.Add(source!);
                }
            }

            var parsed = new SharePackageLicense(licenseElement.GetString(), baseElements);
            // Validate adds checks that the JSON pass does not make: a known id, version at least
            // 1, and name and handle lengths. On failure, license stays null and the error is
            // returned.
            error = parsed.Validate();
            if (error is null)
            {
                license = parsed;
            }
            return error is null;
        }
        catch (JsonException)
        {
            error = "The license is not valid JSON.";
            return false;
        }
    }

    private static bool TryParseBasedOn(JsonElement item, out SharePackageBasedOn? source)
    {
        source = null;
        // All four properties must be present with exact JSON types; extra properties are ignored.
        // The id must be a hyphenated "D"-format GUID. catalogVersion must fit an Int32, so 1.5 or
        // 3000000000 fail here, while 0 fails later in Validate.
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty("catalogItemId", out var idElement) || idElement.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(idElement.GetString(), "D", out var catalogId)
            || !item.TryGetProperty("catalogVersion", out var versionElement) || versionElement.ValueKind != JsonValueKind.Number
            || !versionElement.TryGetInt32(out var version)
            || !item.TryGetProperty("name", out var nameElement) || nameElement.ValueKind != JsonValueKind.String
            || !item.TryGetProperty("handle", out var handleElement) || handleElement.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        source = new SharePackageBasedOn(catalogId, version, nameElement.GetString(), handleElement.GetString());
        return true;
    }

    internal static JsonSerializerOptions Options { get; } = ContentJsonContext.Resolving(new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    });
}
