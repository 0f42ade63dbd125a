using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Content.Dashboard.Sharing;

/// <summary>
/// Where an imported dashboard came from, so a package stamped once can be recognised when it arrives again.
/// </summary>
/// <remarks>
/// Nothing outside this class knows about the stamp's shape. It lives in the layout's extension data under
/// <see cref="Key"/>.
/// </remarks>
public sealed record DashboardOrigin(string Source, string PackageSha256, DateTimeOffset ImportedAt)
{
    /// <summary>The dashboard arrived as a file.</summary>
    public const string FileSource = "file";

    /// <summary>The dashboard arrived as part of a backup.</summary>
    public const string BackupSource = "backup";

    /// <summary>The extension-data key the stamp is stored under.</summary>
    public const string Key = "origin";

    private const int Sha256HexLength = 64;

    /// <summary>
    /// Reads the stamp from a layout, reporting whether one is present.
    /// </summary>
    public static bool TryRead(DashboardLayout layout, [NotNullWhen(true)] out DashboardOrigin? origin)
    {
        ArgumentNullException.ThrowIfNull(layout);
        origin = null;

        if (layout.ExtensionData is null ||
            !layout.ExtensionData.TryGetValue(Key, out var element) ||
            element.ValueKind != JsonValueKind.Object)
        {
            // A missing or non-object stamp yields false with origin left null, never an
            // exception.
            return false;
        }

        var source = ReadString(element, "source");

        // An empty source counts as no stamp, the same as a missing one.
        if (string.IsNullOrEmpty(source))
        {
            return false;
        }

        var sha = ReadString(element, "packageSha256");

        // Exactly 64 hex digits of either case are accepted; anything else makes the whole stamp
        // unreadable rather than partially read.
        if (sha is null || sha.Length != Sha256HexLength || !sha.All(char.IsAsciiHexDigit))
        {
            return false;
        }

        var imported = ReadString(element, "importedAt");

        // Parsed with the invariant culture to match the round-trip "O" format Stamp writes,
        // whatever the current culture.
        if (imported is null ||
            !DateTimeOffset.TryParse(imported, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var importedAt))
        {
            return false;
        }

        // The hash is lower-cased so that two stamps of one package compare equal regardless of
        // the case it was written in.
        origin = new DashboardOrigin(source, sha.ToLowerInvariant(), importedAt);

        return true;
    }

    /// <summary>
    /// Returns a copy of <paramref name="layout"/> carrying the given stamp, leaving everything else untouched.
    /// </summary>
    public static DashboardLayout Stamp(DashboardLayout layout, DashboardOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(origin);

        // Copied, so the original layout's extension data is left as it was.
        var data = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        if (layout.ExtensionData is not null)
        {
            foreach (var (key, value) in layout.ExtensionData)
            {
                // Every existing entry is copied, including any earlier stamp, which the
                // assignment below then replaces.
                data[key] = value;
            }
        }

        // All three fields are written as strings, matching what TryRead expects to find.
        data[Key] = JsonSerializer.SerializeToElement(new Dictionary<string, string>
        {
            ["source"] = origin.Source,
            ["packageSha256"] = origin.PackageSha256,
            ["importedAt"] = origin.ImportedAt.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        }, ContentJsonContext.Default.DictionaryStringString);

        // The with expression gives a new layout; the caller's layout keeps its old extension
        // data.
        return layout with { ExtensionData = data };
    }

    private static string? ReadString(JsonElement value, string name)
    {
        return value.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }
}
