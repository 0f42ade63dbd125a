using SimOs.Content.Led.Maps;
using SimOs.Core.Led.Profiles;

namespace SimOs.Content.Led.Sharing;

/// <summary>
/// The facts an LED profile import needs from the library: existing profiles by id, taken storage
/// names, the map of a wheel key and, for the identical check, every stored profile.
/// </summary>
public sealed class LedImportTarget(
    Func<string?, LedMapDescriptor?> resolveMap,
    Func<string, bool> isNameTaken,
    Func<Guid, LedProfile?> getExisting,
    Func<IEnumerable<LedProfile>>? loadLibrary = null)
{
    public Func<Guid, LedProfile?> ExistingById { get; } = getExisting;
    public Func<string, bool> IsStorageNameTaken { get; } = isNameTaken;
    public Func<string?, LedMapDescriptor?> MapForWheelKey { get; } = resolveMap;
    public Func<IEnumerable<LedProfile>>? StoredProfiles { get; } = loadLibrary;
}

/// <summary>
/// The outcome of evaluating an LED profile package; writes nothing. Display actions read
/// <see cref="Refusal"/>, never an exception.
/// </summary>
public sealed record LedImportEvaluation(
    LedProfile? Profile,
    LedImportRefusal? Refusal,
    string? RefusalDetail,
    IReadOnlyList<(LedImportWarning Warning, int Count)> Warnings,
    string? WheelKey,
    string? PackageSha256,
    LedProfile? Existing)
{
    /// <summary>The name before it was made unique; null when kept.</summary>
    public string? RenamedFrom { get; init; }

    /// <summary>A stored profile with the same canonical content, if any.</summary>
    public LedProfile? Identical { get; init; }

    public string? ExportedBy { get; init; }

    /// <summary>The exception that made the package unreadable, if one did.</summary>
    public Exception? Failure { get; init; }
}

/// <summary>
/// The capabilities an LED profile or rule set package declares, like DashboardContentCapabilities.
/// </summary>
public static class LedContentCapabilities
{
    /// <summary>Rules, sections, base state and authoring states of one profile.</summary>
    public const string Rules1 = "led.rules:1";

    public static IReadOnlyList<string> Derive(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return [Rules1];
    }

    public static IReadOnlySet<string> Known { get; } = new HashSet<string>(StringComparer.Ordinal) { Rules1 };
}
