using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimOs.Resources.Strings;
using SimOs.Services.Library.Kinds;
using SimOs.Services.Library;
using SimOs.Services.Sharing;

namespace SimOs.Services.Library;

/// <summary>
/// Which kinds of content the Library drop area reads.
/// <para>
/// Dashboard sharing sits behind Online Features' own Sharing capability: while Sharing is off, <see cref="DashboardUnsupportedKind"/> stands in for <see cref="DashboardKind"/>, so dashboards stay recognised by their extensions.
/// </para>
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public sealed class LibraryContentKinds
{
    /// <summary>
    /// Group id that profiles for every wheel, including an empty wheel key, are routed to;
    /// wheel-specific groups use the wheel key itself as id, so a wheel keyed "all-wheels" would
    /// share this id.
    /// </summary>
    public const string AllWheelsGroupId = "all-wheels";
    /// <summary>
    /// Group id for dashboards, kept distinct from the all-wheels id so the two never merge in the
    /// filter.
    /// </summary>
    public const string DashboardsGroupId = "dashboards";

    /// <summary>The wheel key of a LED profile for every wheel - routed to the <c>all-wheels</c> group just like an empty one.</summary>
    private const string AllWheelsKey = "All";

    /// <summary>
    /// Read afresh on each access to All, so toggling Sharing takes effect without rebuilding this
    /// service.
    /// </summary>
    private readonly Func<bool> _isSharingOn;
    /// <summary>
    /// Both arrays keep the same order, so ForPath resolves a given extension to the kind in the
    /// same position whether Sharing is on or off.
    /// </summary>
    private readonly ILibraryContentKind[] _withDashboards;
    private readonly ILibraryContentKind[] _withoutDashboards;

    /// <summary>
    /// Public entry for the container; the ThrowIfNull runs after the chained constructor, whose
    /// lambda only dereferences features when All is first read, so a null still surfaces here at
    /// construction.
    /// </summary>
    public LibraryContentKinds(LedProfileKind ledProfiles, LedRuleSetKind ledRuleSets, DashboardKind dashboards, OnlineFeatures features)
        : this(ledProfiles, ledRuleSets, dashboards, () => features.IsSharingOn) =>
        ArgumentNullException.ThrowIfNull(features);

    /// <summary>
    /// Internal so tests can pass a plain flag instead of the online features object.
    /// </summary>
    internal LibraryContentKinds(LedProfileKind ledProfiles, LedRuleSetKind ledRuleSets, DashboardKind dashboards, Func<bool> isSharingOn)
    {
        ArgumentNullException.ThrowIfNull(ledProfiles);
        ArgumentNullException.ThrowIfNull(ledRuleSets);
        ArgumentNullException.ThrowIfNull(dashboards);
        _isSharingOn = isSharingOn ?? throw new ArgumentNullException(nameof(isSharingOn));
        _withDashboards = [ledProfiles, ledRuleSets, dashboards];
        // The fallback is built here rather than injected, so it exists even when Sharing is off
        // for the whole lifetime of this instance.
        _withoutDashboards = [ledProfiles, ledRuleSets, new DashboardUnsupportedKind()];
    }

    /// <summary>
    /// Not selectable per wheel, hence false, unlike wheel groups built in WheelGroup.
    /// </summary>
    public static LibraryGroupKey DashboardsGroup => new(DashboardsGroupId, SharingStrings.Library_Group_Dashboards, false);

    /// <summary>
    /// Every kind the library knows - with Dashboard as a real reader/importer while Sharing is on, or the inert "unsupported" fallback that owns the same extensions while it is off.
    /// </summary>
    public IReadOnlyList<ILibraryContentKind> All => _isSharingOn() ? _withDashboards : _withoutDashboards;

    /// <summary>The route key for a LED profile targeting <paramref name="wheelKey"/> - <c>"all-wheels"</c> for an empty key or <c>"All"</c>.</summary>
    /// <summary>A view of <see cref="All"/> that follows the Sharing switch, for holders that outlive a change of it.</summary>
    public IReadOnlyList<ILibraryContentKind> Live => new LiveKinds(this);

    private sealed class LiveKinds(LibraryContentKinds owner) : IReadOnlyList<ILibraryContentKind>
    {
        public ILibraryContentKind this[int index] => owner.All[index];

        public int Count => owner.All.Count;

        public IEnumerator<ILibraryContentKind> GetEnumerator() => owner.All.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static LibraryGroupKey WheelGroup(string? wheelKey) =>
        !string.IsNullOrEmpty(wheelKey) && !wheelKey.Equals(AllWheelsKey, StringComparison.OrdinalIgnoreCase)
            ? new LibraryGroupKey(wheelKey, LedProfileImportService.WheelDisplayName(wheelKey), true)
            : new LibraryGroupKey(AllWheelsGroupId, SharingStrings.Library_Group_AllWheels, false);

    /// <summary>How an item's origin reads to the owner.</summary>
    public static string DescribeSource(string? originSource) => originSource switch
    {
        "catalog" => SharingStrings.Library_Source_Catalog,
        "file" => SharingStrings.Library_Source_Imported,
        _ => SharingStrings.Library_Source_Own,
    };

    /// <summary>Whether <paramref name="path"/>'s own file extension is one <i>any</i> current kind recognises (each kind's own reader does the real parse/validate, not this).</summary>
    public bool ReadsPath(string path)
    {
        // Path.GetExtension keeps the leading dot, so every kind's extensions must be listed with
        // it; a path with no extension yields an empty string that matches no kind unless one
        // lists it.
        ArgumentNullException.ThrowIfNull(path);
        var ext = Path.GetExtension(path);
        return All.Any(kind => kind.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// How a choice of rule resolves - no clash is a plain import; a rule that neither keeps both nor replaces cancels.
    /// </summary>
    public static ShareImportChoice Choose(LibraryClashRule rule, bool clashes, ShareImportSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // Without a clash the rule is ignored, so even a cancel-like rule still imports.
        if (!clashes) return new ShareImportChoice.Import();
        // Replace falls back to a copy when the summary forbids overwriting, so it never silently
        // cancels; any other rule value cancels.
        return rule switch
        {
            LibraryClashRule.Replace when summary.CanOverwrite => new ShareImportChoice.Overwrite(),
            LibraryClashRule.KeepBoth or LibraryClashRule.Replace => new ShareImportChoice.ImportAsCopy(summary.SuggestedCopyName),
            _ => new ShareImportChoice.Cancel(),
        };
    }

    /// <summary>Which kind recognises <paramref name="path"/>'s own extension - <see langword="null"/> for one none of them do. Asked in the order of <see cref="All"/>.</summary>
    public ILibraryContentKind? ForPath(string path)
    {
        // Same dot-prefixed, case-insensitive match as ReadsPath; the first kind in All wins if
        // two list one extension.
        ArgumentNullException.ThrowIfNull(path);
        var ext = Path.GetExtension(path);
        return All.FirstOrDefault(kind => kind.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase));
    }
}
