using System.Text.Json;
using SimOs.Content.Led.Maps;
using SimOs.Content.Sharing;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Core.Led.Profiles.Migration;
using SimOs.Core.Led.Profiles.Serialization;

namespace SimOs.Content.Led.Sharing;

/// <summary>
/// Exports and imports <b>a chosen set of rules</b> — a <c>.simosrules</c> package (spec 1, §B).
/// </summary>
public static class LedRuleSetShare
{
    /// <summary>The extension a ruleset travels under (spec 1, §A).</summary>
    public const string Extension = ".simosrules";

    private const string RulesField = "rules";
    private const string SourceField = "source";
    private const string RuleIdField = "ruleId";
    private const string SectionNameField = "sectionName";
    private const string SectionIdField = "sectionId";
    private const string RuleSectionIdField = "ruleSectionId";

    /// <summary>
    /// Whether a rule can travel on its own (spec 1, §B): only a <c>User</c> rule. A <c>Generated</c>
    /// rule travels through its profile.
    /// </summary>
    public static bool IsExportable(ConditionalRule<ILedEffect> rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        return rule.Source == RuleSource.User;
    }

    /// <summary>
    /// Whether a path names a ruleset rather than a profile. The extension, not the body, decides.
    /// </summary>
    public static bool IsRuleSetPath(string path) => string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a ruleset from a profile's chosen rules, together with the sections those rules live
    /// in. <paramref name="source"/> is not modified.
    /// </summary>
    /// <param name="ruleIds">The rules to take, by id. Unknown ids are simply not taken.</param>
    /// <param name="map">
    /// The open map, <b>if there is one</b>: its id and version travel with the rules. <c>null</c>
    /// leaves both absent.
    /// </param>
    /// <exception cref="ArgumentException"><paramref name="name"/> is blank, too long, or no chosen rule is exportable.</exception>
    public static LedRuleSet Create(LedProfile source, IReadOnlyCollection<string> ruleIds, string name, LedMapDescriptor? map)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(ruleIds);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The cap applies to the trimmed name: 130 characters with two surrounding spaces pass as
        // 128.
        var title = name.Trim();
        if (title.Length > 128)
        {
            throw new ArgumentException("The name is longer than the cap.", nameof(name));
        }

        var wanted = new HashSet<string>(ruleIds, StringComparer.Ordinal);
        // Remove both tests membership and consumes the id, so a rule id listed twice is taken
        // once and the profile's rule order, not the caller's, is kept.
        var rules = source.Rules.Where(rule => IsExportable(rule) && wanted.Remove(rule.Id)).ToList();
        if (rules.Count == 0)
        {
            throw new ArgumentException("No exportable rule was chosen.", nameof(ruleIds));
        }

        // Rules with no section contribute nothing; only sections some taken rule points at
        // travel, and Remove keeps a section id that appears twice in the profile from being taken
        // twice.
        var sectionIds = new HashSet<string>(rules.Select(rule => rule.SectionId).OfType<string>(), StringComparer.Ordinal);
        // A profile with no sections yields an empty list, never null, so the ruleset always has a
        // sections collection.
        var sections = (source.Sections ?? Array.Empty<LedRuleSection>())
            .Where(section => sectionIds.Remove(section.Id))
            .OrderBy(section => section.Order)
            .ToList();

        // A chosen exportable rule keeps its authoring intent; states for rules left behind got left.
        var ruleStates = new Dictionary<string, LedRuleAuthoringState>(StringComparer.Ordinal);
        foreach (var rule in rules)
        {
            // A rule without a stored state simply travels without one; a null entry is treated
            // the same as a missing one.
            if (source.RuleAuthoringStates is { } states && states.TryGetValue(rule.Id, out var state) && state is not null)
            {
                // Cloned so later edits to the exported set cannot reach back into the source
                // profile's states.
                ruleStates[rule.Id] = LedRuleAuthoringStateEditor.Clone(state);
            }
        }

        return new LedRuleSet
        {
            Name = title,
            WheelKey = source.WheelKey,
            MapId = map?.Id,
            MapVersion = map?.Version,
            Sections = sections,
            Rules = rules,
            RuleAuthoringStates = ruleStates,
        };
    }

    /// <returns>The package bytes (spec 1, §A). The container algorithm is the codec's, not a parameter.</returns>
    public static byte[] Export(LedRuleSet set, string exportedBy, DateTimeOffset exportedAt, SharePackageLicense? license = null)
    {
        ArgumentNullException.ThrowIfNull(set);

        // Serialized as a profile document so the one serializer owns every authored field's wire form
        // — a ruleset is that document minus LedProfileRecord's top layer (spec 1, §B). Stripped back
        // to the ruleset's own field set.
        var profile = ToPayloadProfile(set);
        var payload = JsonSerializer.SerializeToNode(profile, LedProfileSerializerOptions.Default)!.AsObject();
        // Removing these names leaves only the ruleset's own field set on the wire, whatever the
        // serializer writes for a profile.
        foreach (var field in ProfileOnlyFields)
        {
            payload.Remove(field);
        }

        // Capabilities are derived from the full payload profile before stripping, since the
        // stripped fields are only identity.
        var capabilities = LedContentCapabilities.Derive(profile);

        return SharePackageWriter.Write(
            SharePackageKind.LedRules,
            payload.ToJsonString(LedProfileSerializerOptions.Default),
            capabilities,
            exportedBy,
            exportedAt,
            ContentHashes.CanonicalLedRuleSetHash(set),
            license: license);
    }

    public static LedRuleSetReadResult Read(ReadOnlyMemory<byte> file, Func<string, LedMapDescriptor?> mapForWheelKey)
    {
        ArgumentNullException.ThrowIfNull(mapForWheelKey);

        // Held outside the try so a refusal raised after the manifest was read still reports who
        // exported the file.
        string? exportedBy = null;

        try
        {
            // ReadCore fills exportedBy as soon as the manifest is known; the final result is
            // stamped with it here too.
            var result = ReadCore(file, mapForWheelKey, ref exportedBy);
            return result with { ExportedBy = exportedBy };
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // An input may never throw uncaught (spec 1, §C).
            return Refuse(LedImportRefusal.Unreadable, error.GetType().Name, null) with { Failure = error, ExportedBy = exportedBy };
        }
    }

    private static LedRuleSetReadResult ReadCore(ReadOnlyMemory<byte> file, Func<string, LedMapDescriptor?> mapForWheelKey, ref string? exportedBy)
    {
        var read = SharePackageReader.Read(file, SharePackageKind.LedRules);
        if (read.Package is not { } package)
        {
            // The found kind travels as the detail, so a wrong-kind refusal can say what the file
            // actually was.
            return Refuse(MapCodecRefusal(read.Refusal), read.FoundKind?.ToString(), null);
        }

        var sha = package.PackageSha256;
        exportedBy = package.Manifest?.ExportedBy;

        if (LedProfileShare.ParsePayload(package.PayloadJson, out var parsed) is { } parseFailure)
        {
            return Refuse(parseFailure.Item1, parseFailure.Item2, sha);
        }

        // Ruleset rules are checked before capabilities and migration so a profile-shaped payload
        // is refused with the field it breaks.
        var refused = RuleSetIssue(parsed);
        if (refused is not null)
        {
            return Refuse(LedImportRefusal.Unreadable, refused, sha);
        }

        if (LedProfileShare.CheckCapabilities(parsed, package.Manifest) is { } capabilityFailure)
        {
            return Refuse(capabilityFailure.Item1, capabilityFailure.Item2, sha);
        }

        // Migration gets a non-null sections list; the wheel key lookup is resolved lazily and a
        // null map is passed through to the RPM LED count.
        var migration = LedProfileMigrations.Apply(parsed with { Sections = parsed.Sections ?? Array.Empty<LedRuleSection>() }, key => LedProfileShare.RpmLedCount(mapForWheelKey(key)));

        // Complexity is judged on the migrated profile, since migration may add or reshape rules.
        if (LedProfileShare.ComplexityExceeded(migration.Profile) is { } complexity)
        {
            return Refuse(LedImportRefusal.TooComplex, complexity, sha);
        }

        var ruleSet = new LedRuleSet
        {
            Name = migration.Profile.Name,
            WheelKey = migration.Profile.WheelKey,
            MapId = migration.Profile.MapId,
            MapVersion = migration.Profile.MapVersion,
            Sections = migration.Profile.Sections ?? Array.Empty<LedRuleSection>(),
            Rules = migration.Profile.Rules,
            RuleAuthoringStates = migration.Profile.RuleAuthoringStates,
        };

        // Only the count of normalizations travels back, not their details.
        return new LedRuleSetReadResult(ruleSet, null, null, migration.Normalizations.Count, sha);
    }

    /// <summary>The fields that identify a profile rather than a ruleset (spec 1, §B) — kept off the wire.</summary>
    private static readonly string[] ProfileOnlyFields = ["id", "author", "game", "baseState", "activePaletteId"];

    /// <summary>
    /// Why a ruleset payload is refused, if it is. A ruleset always carries rules; every rule is
    /// exportable and its id appears once (spec 1, §A, §C); no section name may be blank; and neither
    /// a section's id nor a rule's <see cref="ConditionalRule{TOutput}.SectionId"/> may be blank or
    /// over the cap.
    /// </summary>
    private static string? RuleSetIssue(LedProfile parsed)
    {
        // Each check returns the wire name of the first field that fails, in this fixed order:
        // rules, source, rule ids, section names, section ids, rule section ids.
        if (parsed.Rules.Count == 0)
        {
            return RulesField;
        }

        if (parsed.Rules.Any(rule => !IsExportable(rule)))
        {
            return SourceField;
        }

        // Ids are compared ordinally, so ids differing only by case count as distinct.
        if (parsed.Rules.Select(rule => rule.Id).Distinct(StringComparer.Ordinal).Count() != parsed.Rules.Count)
        {
            return RuleIdField;
        }

        if (parsed.Sections?.Any(section => string.IsNullOrWhiteSpace(section.Name)) is true)
        {
            return SectionNameField;
        }

        if (parsed.Sections?.Any(section => !IsValidKey(section.Id)) is true)
        {
            return SectionIdField;
        }

        // A null SectionId means the rule has no section and is allowed; an empty or blank one is
        // refused.
        return parsed.Rules.Any(rule => rule.SectionId is not null && !IsValidKey(rule.SectionId))
            ? RuleSectionIdField
            : null;
    }

    /// <summary>
    /// Keys are capped at 64 characters, half the 128 allowed for a ruleset name.
    /// </summary>
    private static bool IsValidKey(string key) => !string.IsNullOrWhiteSpace(key) && key.Length <= 64;

    /// <summary>
    /// The profile document a ruleset travels as (spec 1, §B). Absent profile-metadata fields stay
    /// absent.
    /// </summary>
    internal static LedProfile ToPayloadProfile(LedRuleSet set) => new()
    {
        Name = set.Name,
        WheelKey = set.WheelKey,
        MapId = set.MapId,
        MapVersion = set.MapVersion,
        Sections = set.Sections,
        Rules = set.Rules,
        RuleAuthoringStates = set.RuleAuthoringStates,
    };

    /// <summary>
    /// A kind this reader does not support is reported to the user the same as a file that is no
    /// package at all; any other or null refusal becomes Unreadable.
    /// </summary>
    private static LedImportRefusal MapCodecRefusal(SharePackageRefusal? refusal) => refusal switch
    {
        SharePackageRefusal.NotAPackage or SharePackageRefusal.UnsupportedKind => LedImportRefusal.NotAPackage,
        SharePackageRefusal.TooLarge => LedImportRefusal.TooLarge,
        SharePackageRefusal.NewerFormat => LedImportRefusal.NewerVersion,
        SharePackageRefusal.WrongKind => LedImportRefusal.WrongKind,
        _ => LedImportRefusal.Unreadable,
    };

    private static LedRuleSetReadResult Refuse(LedImportRefusal refusal, string? detail, string? sha) =>
        new(null, refusal, detail, 0, sha);
}
