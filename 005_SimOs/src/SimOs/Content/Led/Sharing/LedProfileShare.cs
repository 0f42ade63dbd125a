using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Migration;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Content.Led.Maps;
using SimOs.Content.Sharing;

namespace SimOs.Content.Led.Sharing;

/// <summary>Writes (.simosled) and evaluates LED profile packages against one target.</summary>
public static class LedProfileShare
{
    public const string Extension = ".simosled";
    private const string AllWheelsKey = "All";
    private const int MaxNameSuffix = 10_000;

    // Field names reported in refusal details.
    private const string CapabilitiesField = "capabilities";
    private const string RulesField = "rules";
    private const string SectionsField = "sections";
    private const string ConditionsField = "when";
    private const string EffectsField = "effects";
    private const string SchemaVersionField = "schemaVersion";
    private const string NameField = "name";
    private const string WheelKeyField = "wheelKey";
    private const string RuleNameField = "ruleName";
    private const string RuleIdField = "ruleId";
    private const string SectionNameField = "sectionName";

    /// <summary>Profile options with extension data dropped: unknown fields are ignored and
    /// therefore lost.</summary>
    private static readonly JsonSerializerOptions ImportOptions = new(LedProfileSerializerOptions.Default)
    {
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            Modifiers = { DropExtensionData },
        },
    };

    /// <summary>Stamp the map on a copy → serialize → pack.
    /// The caller's profile is never mutated.</summary>
    public static byte[] Export(
        LedProfile stored,
        LedMapDescriptor? map,
        string exportedBy,
        DateTimeOffset exportedAt,
        SharePackageLicense? license = null)
    {
        ArgumentNullException.ThrowIfNull(stored);
        // The stamp is applied to a copy. A null map clears any existing MapId and MapVersion on
        // that copy, and the hash is taken from the same stamped copy.
        var copy = stored with { MapId = map?.Id, MapVersion = map?.Version };
        var payload = JsonSerializer.Serialize(copy, LedProfileSerializerOptions.Default);
        return SharePackageWriter.Write(
            SharePackageKind.LedProfile, payload,
            LedContentCapabilities.Derive(copy), exportedBy, exportedAt,
            ContentHashes.CanonicalLedProfileHash(copy),
            license: license);
    }

    /// <summary>Evaluate a candidate file. Capability before complexity before map handling before
    /// identity; nothing throws.</summary>
    public static LedImportEvaluation Evaluate(ReadOnlyMemory<byte> file, LedImportTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        string? exportedBy = null;
        try
        {
            // exportedBy is passed by ref so that a refusal thrown after the manifest was read
            // still reports who exported the package. The success path also copies it onto the
            // result.
            return EvaluateCore(file, target, ref exportedBy) with { ExportedBy = exportedBy };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except out-of-memory becomes an Unreadable refusal, which is why
            // Evaluate never throws for bad input. The detail is only the exception's type name,
            // and the exception itself travels in Failure.
            return Refuse(LedImportRefusal.Unreadable, ex.GetType().Name, wheelKey: null, sha: null)
                with { Failure = ex, ExportedBy = exportedBy };
        }
    }

    /// <summary>The new profile that Save As stores: identity replaced, every content field from
    /// the validated evaluated profile (never the file). The caller supplies a usable unique name.</summary>
    public static LedProfile AsNewCopy(LedProfile evaluated, string name)
    {
        ArgumentNullException.ThrowIfNull(evaluated);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // A fresh version-7 id is always issued, so the copy never collides with the evaluated
        // profile's id.
        return evaluated with { Id = Guid.CreateVersion7(), Name = name };
    }

    private static LedImportEvaluation EvaluateCore(
        ReadOnlyMemory<byte> file, LedImportTarget target, ref string? exportedBy)
    {
        var kind = SharePackageReader.Read(file, SharePackageKind.LedProfile);
        var package = kind.Package;
        if (package == null)
        {
            // The detail is the package kind that was actually found, or null when none could be
            // read.
            return Refuse(MapCodecRefusal(kind.Refusal), kind.FoundKind?.ToString(), wheelKey: null, sha: null);
        }

        var sha = package.PackageSha256;
        exportedBy = package.Manifest?.ExportedBy;

        // Schema version first, capabilities second. A newer schema still serializes as an ordinary
        // object, so the raw-capability scan would refuse it as merely missing capabilities.
        var versionRefusal = ParsePayload(package.PayloadJson, out var parsed);
        // The partially parsed profile, which may be null, still supplies the wheel key for
        // refusal reporting.
        if (versionRefusal is { } schemaRefusal)
        {
            return Refuse(schemaRefusal.Refusal, schemaRefusal.Detail, parsed?.WheelKey, sha);
        }

        // ParsePayload rejects a non-object payload, so a version-passing parse is never null.
        var content = parsed!;

        // 2b: authored opaque discriminators (which never travel in the manifest).
        if (CheckCapabilities(content, package.Manifest) is { } capabilityRefusal)
        {
            return Refuse(capabilityRefusal.Refusal, capabilityRefusal.Detail, content.WheelKey, sha);
        }

        // 2c/2d: active migrations, then structural caps on the migrated profile.
        var migration = LedProfileMigrations.Apply(content, key => RpmLedCount(target.MapForWheelKey(key)));
        // Migration receives the target's RPM LED count per wheel key. A null count leaves RPM
        // arrays as they are.
        var migrated = migration.Profile;
        // Warn from the migration's own rewrites, not from before/after profile inequality.
        // Basis: LedProfile is a compiler-synthesized record whose equality compares the reference
        // collections (Rules, BaseState, Sections, RpmColors...) by reference, and the result is
        // always a fresh with-expression.
        if (ComplexityExceeded(migrated) is { } field)
        {
            return Refuse(LedImportRefusal.TooComplex, field, migrated.WheelKey, sha);
        }

        // 2e: map / arity.
        var unknownGroups = 0;
        // An empty wheel key or "All" (case-insensitive) skips map lookup, the stamp check and
        // group counting, so unknownGroups stays 0 for such profiles.
        if (!string.IsNullOrEmpty(migrated.WheelKey) &&
            !migrated.WheelKey.Equals(AllWheelsKey, StringComparison.OrdinalIgnoreCase))
        {
            var map = target.MapForWheelKey(migrated.WheelKey);
            if (map is null)
            {
                return Refuse(LedImportRefusal.UnknownWheel, migrated.WheelKey, migrated.WheelKey, sha);
            }
            // && binds tighter than ||, so either stamp part disagreeing with the target map
            // refuses. A profile without a stamp (null MapId and MapVersion) passes this check.
            if (migrated.MapId is { } stampId && stampId != map.Id ||
                migrated.MapVersion is { } stampVersion && stampVersion != map.Version)
            {
                return Refuse(LedImportRefusal.IncompatibleMap, migrated.WheelKey, migrated.WheelKey, sha);
            }
            unknownGroups = CountUnknownGroups(migrated, map);
        }

        // 2f: give an empty identity a new id and clear the map stamp.
        var prepared = migrated with
        {
            Id = migrated.Id == Guid.Empty ? Guid.CreateVersion7() : migrated.Id,
            MapId = null,
            MapVersion = null,
        };

        // Identity resolution against the library.
        var existing = target.ExistingById(prepared.Id);
        // This stays null unless a rename happened. When set, it holds the pre-rename name.
        string? renamedFrom = null;
        // Renaming happens only when the id matched nothing. A profile that matches by id keeps
        // its name even if that name is taken, because it resolves to the existing entry.
        if (existing == null && target.IsStorageNameTaken(prepared.Name))
        {
            renamedFrom = prepared.Name;
            // Every collision, including one with a library entry that cannot load.
            prepared = prepared with { Name = UniqueName(prepared, target.IsStorageNameTaken) };
        }

        var warnings = new List<(LedImportWarning Warning, int Count)>();
        if (unknownGroups > 0)
        {
            // The count here is the number of unknown ids and keys, not the number of distinct
            // groups.
            warnings.Add((LedImportWarning.UnknownGroups, unknownGroups));
        }
        if (migration.Normalizations.Count > 0)
        {
            // The count here is the number of normalizations the migration recorded, not the
            // number of fields that changed.
            warnings.Add((LedImportWarning.AdjustedValues, migration.Normalizations.Count));
        }

        // 2g: identical = the prepared (migrated + stamp-cleared + id-normalized) candidate's
        // canonical hash against the existing entry, else ANY stored profile's.
        var identical = FindIdentical(prepared, existing, target);

        return new LedImportEvaluation(
            prepared, null, null, warnings, prepared.WheelKey,
            sha, existing)
        {
            RenamedFrom = renamedFrom,
            Identical = identical,
        };
    }

    private static LedProfile? FindIdentical(LedProfile prepared, LedProfile? existing, LedImportTarget target)
    {
        // Without a StoredProfiles source there is no identity lookup at all, not even against the
        // id-matched entry.
        if (target.StoredProfiles == null)
        {
            return null;
        }
        var hash = ContentHashes.CanonicalLedProfileHash(prepared);
        // The id-matched entry is tried first, so it wins over any other stored twin with the same
        // hash.
        if (existing != null && StoredHash(existing, target) == hash)
        {
            return existing;
        }
        return target.StoredProfiles().FirstOrDefault(stored => StoredHash(stored, target) == hash);
    }

    private static string StoredHash(LedProfile stored, LedImportTarget target)
    {
        // Same migration step as an import, so a pre-migration library twin still matches.
        var migrated = LedProfileMigrations.Apply(
            stored, key => RpmLedCount(target.MapForWheelKey(key))).Profile;
        return ContentHashes.CanonicalLedProfileHash(migrated);
    }

    private static LedImportEvaluation Refuse(
        LedImportRefusal refusal, string? detail, string? wheelKey, string? sha)
    {
        return new LedImportEvaluation(
            null, refusal, detail, Array.Empty<(LedImportWarning, int)>(), wheelKey, sha, null);
    }

    /// <summary>
    /// Any codec refusal not listed here, including a null refusal, reports as Unreadable.
    /// </summary>
    private static LedImportRefusal MapCodecRefusal(SharePackageRefusal? refusal) => refusal switch
    {
        SharePackageRefusal.NotAPackage => LedImportRefusal.NotAPackage,
        SharePackageRefusal.TooLarge => LedImportRefusal.TooLarge,
        SharePackageRefusal.NewerFormat => LedImportRefusal.NewerVersion,
        SharePackageRefusal.WrongKind or SharePackageRefusal.UnsupportedKind => LedImportRefusal.WrongKind,
        _ => LedImportRefusal.Unreadable,
    };

    /// <summary>Schema version comes from a tolerant JsonNode read, capabilities from a raw
    /// depth-capped scan, and the profile's own converters are the final word: an unknown condition
    /// is refused by the scan with the discriminator preserved before typed parsing sees it.</summary>
    internal static (LedImportRefusal Refusal, string Detail)? ParsePayload(
        string payloadJson, out LedProfile? parsed)
    {
        parsed = null;
        switch (LedProfilePayloadValidator.ScanRaw(payloadJson, out var detail))
        {
            case LedPayloadIssue.Malformed:
                // This tuple's Detail is declared non-null, but it carries null here. Consumers
                // should therefore tolerate a null detail for Unreadable.
                return (LedImportRefusal.Unreadable, Detail: null!);
            case LedPayloadIssue.NewerSchema:
                return (LedImportRefusal.NewerVersion, detail!);
            case LedPayloadIssue.UnknownCondition:
                return (LedImportRefusal.MissingCapability, detail!);
        }

        parsed = Parse(payloadJson);
        if (parsed == null)
        {
            return (LedImportRefusal.Unreadable, Detail: null!);
        }
        // A schema version above 2 refuses as NewerVersion even though the raw scan passed. The
        // detail is the invariant-culture number.
        if (parsed.SchemaVersion > 2)
        {
            return (LedImportRefusal.NewerVersion, parsed.SchemaVersion.ToString(CultureInfo.InvariantCulture));
        }
        return null;
    }

    /// <summary>Tolerant parse: extension-data modifier for unknown fields, JsonException =>
    /// null (the profile's own converter throws JsonException; NotSupportedException covers the
    /// WriteOnly projection path). Unknown fields are neither rejected nor preserved.
    ///
    /// schemaVersion may be fractional, exponential, or out of Int32 range in its raw JSON form;
    /// the stock int converter would reject those and make a NEWER schema look merely malformed.
    /// Only that one field is normalized, so a malformed NESTED field still fails typed parsing
    /// (once the version is accepted -- untyped callers still see malformed payloads as null).</summary>
    internal static LedProfile? Parse(string payloadJson)
    {
        try
        {
            var profile = JsonSerializer.Deserialize<LedProfile>(WithIntegralSchemaVersion(payloadJson), ImportOptions);
            return profile != null && LedProfilePayloadValidator.IsWellFormed(profile) ? profile : null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private static string WithIntegralSchemaVersion(string payloadJson)
    {
        // Malformed JSON throws a JsonException here. That exception is caught by Parse's filter
        // and yields null.
        using var doc = JsonDocument.Parse(payloadJson);
        // Only an integral number that does not fit Int32's token form is rewritten. For example,
        // 2.0 or 3e0 become 2 and 3. A value like 2.5 is left as is and then fails typed parsing.
        // Non-numbers, a missing field and a non-object root are returned unchanged.
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty(SchemaVersionField, out var element) ||
            element.ValueKind != JsonValueKind.Number ||
            element.TryGetInt32(out _) ||
            !element.TryGetDouble(out var value) ||
            value != Math.Floor(value) ||
            value < int.MinValue || value > int.MaxValue)
        {
            return payloadJson;
        }

        // The whole document is reserialized, so its formatting may change. Only the schemaVersion
        // value differs in content.
        var node = JsonNode.Parse(payloadJson)!.AsObject();
        node[SchemaVersionField] = (int)value;
        return node.ToJsonString();
    }

    private static void DropExtensionData(System.Text.Json.Serialization.Metadata.JsonTypeInfo typeInfo)
    {
        // The loop runs in reverse so that RemoveAt does not shift indices that are still to be
        // visited.
        for (var i = typeInfo.Properties.Count - 1; i >= 0; i--)
        {
            if (typeInfo.Properties[i].IsExtensionData)
            {
                typeInfo.Properties.RemoveAt(i);
            }
        }
    }

    /// <summary>2b. Refuses an opaque effect, an unknown declared capability, or declared
    /// capabilities that disagree with the content. null = ok.</summary>
    internal static (LedImportRefusal Refusal, string Detail)? CheckCapabilities(
        LedProfile profile, SharePackageManifest? manifest)
    {
        // Opaque effects are refused before the manifest is consulted, so payload-only callers are
        // refused too. The first opaque discriminator becomes the detail.
        if (LedProfilePayloadValidator.EnumerateEffects(profile).OfType<OpaqueLedEffect>().FirstOrDefault() is
            { } effect)
        {
            return (LedImportRefusal.MissingCapability, effect.Discriminator);
        }
        if (manifest == null)
        {
            return null; // a payload-only caller, not a wire package
        }

        if (manifest.Capabilities.FirstOrDefault(capability => !LedContentCapabilities.Known.Contains(capability)) is
            { } unknown)
        {
            return (LedImportRefusal.MissingCapability, unknown);
        }
        // The comparison is an ordinal set comparison. Order and duplicates in the manifest do not
        // matter, but an extra or a missing capability refuses as Unreadable with the
        // "capabilities" detail.
        var declared = manifest.Capabilities.ToHashSet(StringComparer.Ordinal);
        return declared.SetEquals(LedContentCapabilities.Derive(profile))
            ? null
            : (LedImportRefusal.Unreadable, CapabilitiesField);
    }

    /// <summary>2d. Outside the codec; Core has no budgets (design decision).</summary>
    internal static string? ComplexityExceeded(LedProfile profile)
    {
        // Caps run in this order and report only the first field exceeded. All length checks count
        // UTF-16 chars.
        if (profile.Name.Length > 128)
        {
            return NameField;
        }
        if (profile.WheelKey.Length > 64)
        {
            return WheelKeyField;
        }
        if (profile.Rules.Count > 512)
        {
            return RulesField;
        }
        // A profile with null Sections skips both section caps.
        if (profile.Sections?.Count > 64)
        {
            return SectionsField;
        }
        if (profile.Sections?.Any(section => section.Name.Length > 128) == true)
        {
            return SectionNameField;
        }
        // Effect items are summed as a long so that many large lists cannot overflow before the
        // 16,384 cap is compared.
        if (CountEffectItems(profile) > 16_384)
        {
            return EffectsField;
        }
        // One node counter is shared by all rules, so the 4096 limit applies per profile. Depth
        // restarts at 1 for each rule's root.
        var conditionNodes = 0;
        foreach (var rule in profile.Rules)
        {
            if (rule.Id.Length > 64)
            {
                return RuleIdField;
            }
            if (rule.Name.Length > 128)
            {
                return RuleNameField;
            }
            if (ConditionCapsExceeded(rule.When, 1, ref conditionNodes))
            {
                return ConditionsField;
            }
        }
        return null;
    }

    private static long CountEffectItems(LedProfile profile)
    {
        long count = 0;
        foreach (var effect in LedProfilePayloadValidator.EnumerateEffects(profile))
        {
            count += effect switch
            {
                GradientEffect gradient => CountItems(gradient),
                PerLedColorsEffect perLed => perLed.Colors.Count,
                MatrixGlyphEffect matrix => matrix.Gradient?.Stops.IsDefault == false ? matrix.Gradient.Stops.Length : 0,
                RpmBarEffect rpm => (rpm.PerLedColors?.Count ?? 0) + (rpm.AutoColorRamp?.Count ?? 0) + (rpm.ColorRampPositions?.Count ?? 0),
                SidebarCompositeEffect sidebar => sidebar.GradientGroups.Count + (sidebar.Gradient is { } g ? CountItems(g) : 0),
                _ => 0,
            };
        }
        return count;
    }

    private static long CountItems(GradientEffect gradient) =>
        gradient.Stops.Count + (gradient.GroupAnchors?.Count ?? 0);

    /// <summary>32 levels, 4096 nodes; fail-fast.</summary>
    private static bool ConditionCapsExceeded(ConditionExpression? condition, int depth, ref int nodes)
    {
        if (condition == null)
        {
            return false;
        }
        nodes++;
        // Depth counts from 1 at the root. For example, a rule with 32 nested levels passes and a
        // 33rd level refuses. Null children are neither counted nor deepened.
        if (nodes > 4096 || depth > 32)
        {
            return true;
        }
        switch (condition)
        {
            case CompoundCondition compound:
                foreach (var child in compound.Conditions)
                {
                    if (ConditionCapsExceeded(child, depth + 1, ref nodes))
                    {
                        return true;
                    }
                }
                return false;
            case NotCondition not:
                return ConditionCapsExceeded(not.Inner, depth + 1, ref nodes);
            default:
                return false;
        }
    }

    /// <summary>Base-state keys plus what each rule's own target names. Count only.</summary>
    private static int CountUnknownGroups(LedProfile profile, LedMapDescriptor map)
    {
        var groups = new HashSet<string>(StringComparer.Ordinal);
        var clusters = new HashSet<string>(StringComparer.Ordinal);
        // A map group "front.rev" registers "front.rev" as a group, "front" as a cluster and "rev"
        // as a group. The split is only at the first dot.
        foreach (var name in map.Groups.Keys)
        {
            groups.Add(name);
            var dot = name.IndexOf('.', StringComparison.Ordinal);
            if (dot >= 0)
            {
                clusters.Add(name[..dot]);
                groups.Add(name[(dot + 1)..]);
            }
        }

        // Each unmatched key or target id counts separately, so the same unknown id in two rules
        // counts twice.
        var count = profile.BaseState.Keys.Count(key => !groups.Contains(key));
        foreach (var rule in profile.Rules)
        {
            count += rule.Target.Kind switch
            {
                RuleTargetKind.Cluster => rule.Target.Ids.Count(id => !clusters.Contains(id)),
                RuleTargetKind.Group or RuleTargetKind.SectionLeds => rule.Target.Ids.Count(id => !groups.Contains(id)),
                _ => 0,
            };
        }
        return count;
    }

    /// <summary>null when the map has no RPM group at all OR two disagreeing counts, so RPM
    /// arrays pass through unchanged.</summary>
    internal static int? RpmLedCount(LedMapDescriptor? map)
    {
        // For example, two RPM groups of 15 LEDs give 15, while groups of 15 and 10 give null. A
        // null or missing map also gives null.
        int? count = null;
        foreach (var group in map?.Groups.Values ?? Array.Empty<LedGroupDescriptor>())
        {
            if (group.Role != LedGroupRole.Rpm)
            {
                continue;
            }
            if (count.HasValue && count != group.LedCount)
            {
                return null;
            }
            count = group.LedCount;
        }
        return count;
    }

    /// <summary>" (2)" .. 10000 under the caller's storage rule, then a short id suffix.
    /// Terminates unconditionally.</summary>
    private static string UniqueName(LedProfile profile, Func<string, bool> isTaken)
    {
        // Candidates run "Name (2)" through "Name (10000)". If all of these are taken, the first 8
        // hex digits of the id are used, and that name is not checked against isTaken.
        for (var i = 2; i <= MaxNameSuffix; i++)
        {
            var candidate = string.Create(CultureInfo.InvariantCulture, $"{profile.Name} ({i})");
            if (!isTaken(candidate))
            {
                return candidate;
            }
        }
        return $"{profile.Name} ({profile.Id.ToString("N", CultureInfo.InvariantCulture)[..8]})";
    }
}
