/*
 * Static helpers that edit a device settings document in place as a mutable `JsonNode` tree, to
 * place an LED profile and point games at it. `TryResolveLedsNode` produces the node the other
 * helpers take. `GetOrCreateProfilesArray`, `FindProfileById` and `UpsertProfile` work on its
 * `Profiles` array, keyed by the string `ProfileId`. `BuildMergedProfile` clones a template and
 * carries over user device settings. `ProfileContentEquals` compares with the same carry-over
 * exclusions. `SetGameProfilePointers` and `TryResolveActiveProfileId` write and read the pointer
 * properties. Several getters create missing child nodes, so reading can change the document.
 */
using System.Text.Json.Nodes;

namespace SimOs.Core.Installer.Services;

public static class SimHubLedProfileMerger
{
    private const string SettingsProperty = "Settings";
    /// <summary>
    /// `JsonObject` matches keys case-sensitively by default, so `LEDS` (module) and `leds` (node)
    /// are distinct keys.
    /// </summary>
    private const string LedsModuleProperty = "LEDS";
    private const string LedsProperty = "leds";
    private const string ProfilesProperty = "Profiles";
    private const string LastGameProfilesProperty = "LastGameProfiles";
    private const string ActiveProfileIdProperty = "activeProfileId";
    private const string LastUsedProfileProperty = "LastUsedProfile";
    private const string LastUsedProfileBuiltInProperty = "LastUsedProfileBuiltIn";
    private const string ProfileIdProperty = "ProfileId";
    private const string NameProperty = "Name";
    private const string LastLoadedProperty = "LastLoaded";

    /// <summary>
    /// Per-profile device properties preserved from the existing profile when one is already
    /// installed, so updating content does not wipe user-chosen brightness or car/game choices.
    /// </summary>
    private static readonly string[] CarryOverProperties =
    [
        "GlobalBrightness",
        "GlobalBrightnessPreset",
        "UseProfileBrightness",
        "CarChoices",
        "CarChoice",
        "GameCode"
    ];

    /// <summary>
    /// Resolves the device's LEDS node inside Settings: Settings.LEDS.leds when the LEDS module
    /// exists, otherwise Settings.leds.
    /// </summary>
    public static JsonObject? TryResolveLedsNode(JsonObject deviceDocument)
    {
        // Null when `Settings` is missing or not an object. Nothing is created in that case.
        if (deviceDocument[SettingsProperty] is not JsonObject settings)
        {
            return null;
        }

        // With a `LEDS` module present, a missing `leds` child is created and the document
        // changes. Without the module, `Settings.leds` is only read, never created.
        if (settings[LedsModuleProperty] is JsonObject ledsModule)
        {
            return GetOrCreateChildObject(ledsModule, LedsProperty);
        }

        return settings[LedsProperty] as JsonObject;
    }

    public static JsonArray GetOrCreateProfilesArray(JsonObject ledsNode)
    {
        // A `Profiles` value that is not an array, including JSON null, is overwritten with a new
        // empty array.
        if (ledsNode[ProfilesProperty] is JsonArray profiles)
        {
            return profiles;
        }

        var created = new JsonArray();
        ledsNode[ProfilesProperty] = created;
        return created;
    }

    public static JsonObject? FindProfileById(JsonArray profiles, Guid profileId)
    {
        foreach (var node in profiles)
        {
            // Skips non-object entries and entries without a parseable `ProfileId`. With duplicate
            // ids, the first one wins.
            if (node is JsonObject profile && TryGetProfileId(profile) == profileId)
            {
                return profile;
            }
        }

        return null;
    }

    public static void UpsertProfile(JsonArray profiles, JsonObject profile, Guid profileId)
    {
        // Only the first matching entry is replaced, and any later duplicates stay. `profile` must
        // have no parent, otherwise `System.Text.Json` throws on insertion. Results of
        // `BuildMergedProfile` are fresh clones and meet this.
        for (var i = 0; i < profiles.Count; i++)
        {
            if (profiles[i] is JsonObject existing && TryGetProfileId(existing) == profileId)
            {
                profiles[i] = profile;
                return;
            }
        }

        profiles.Add(profile);
    }

    public static void SetGameProfilePointers(JsonObject ledsNode, IEnumerable<string> gameKeys, Guid profileId)
    {
        var pointers = GetOrCreateChildObject(ledsNode, LastGameProfilesProperty);
        // The `D` format gives 36 lowercase characters with hyphens, for example
        // `00000000-0000-0000-0000-000000000001`. Keys not in `gameKeys` are left as they are.
        // Existing keys are overwritten.
        var value = profileId.ToString("D");

        foreach (var gameKey in gameKeys)
        {
            pointers[gameKey] = value;
        }
    }

    /// <summary>
    /// Resolves the profile SimHub currently has active: the explicit pointer first, then the
    /// legacy pointers, then any per-game pointer. Null when nothing is recorded.
    /// </summary>
    public static Guid? TryResolveActiveProfileId(JsonObject ledsNode)
    {
        // Priority order is `activeProfileId`, then `LastUsedProfile`, then
        // `LastUsedProfileBuiltIn`, each skipped when absent, unparseable or `Guid.Empty`.
        if (TryGetNonEmptyGuid(ledsNode, ActiveProfileIdProperty) is { } active)
        {
            return active;
        }

        if (TryGetNonEmptyGuid(ledsNode, LastUsedProfileProperty) is { } lastUsed)
        {
            return lastUsed;
        }

        if (TryGetNonEmptyGuid(ledsNode, LastUsedProfileBuiltInProperty) is { } lastBuiltIn)
        {
            return lastBuiltIn;
        }

        if (ledsNode[LastGameProfilesProperty] is JsonObject gamePointers)
        {
            // Per-game pointers are tried in property order and the first parseable one is
            // returned. Unlike the pointers above, `Guid.Empty` is accepted here.
            foreach (var (_, node) in gamePointers)
            {
                if (node is JsonValue value && value.TryGetValue<string>(out var raw) &&
                    Guid.TryParse(raw, out var guid))
                {
                    return guid;
                }
            }
        }

        return null;
    }

    public static Guid? TryGetProfileId(JsonObject profile)
    {
        // `ProfileId` must be a JSON string. A number or another value type yields null, the same
        // as a missing property.
        return profile.TryGetPropertyValue(ProfileIdProperty, out var node)
               && node is JsonValue value
               && value.TryGetValue<string>(out var raw)
               && Guid.TryParse(raw, out var guid)
            ? guid
            : null;
    }

    /// <summary>
    /// Builds the profile document to write: the payload template with the existing profile's
    /// user-chosen device state laid over it, and a refreshed LastLoaded timestamp.
    /// </summary>
    public static JsonObject BuildMergedProfile(JsonObject payloadTemplate, JsonObject? existingProfile)
    {
        // Deep-cloned, so one template can be reused across devices and the result has no parent
        // and can be inserted.
        var merged = payloadTemplate.DeepClone().AsObject();

        if (existingProfile != null)
        {
            foreach (var property in CarryOverProperties)
            {
                // A carried-over property holding JSON null is not copied, so the template value
                // stays.
                if (existingProfile.TryGetPropertyValue(property, out var value) && value != null)
                {
                    merged[property] = value.DeepClone();
                }
            }
        }

        // Round-trip format with the local offset. This timestamp is excluded from
        // `ProfileContentEquals`.
        merged[LastLoadedProperty] = DateTimeOffset.Now.ToString("O");
        return merged;
    }

    /// <summary>
    /// True when every template property already matches the existing profile (ignoring the
    /// timestamp, the name and the preserved device properties), so a rewrite would be a no-op.
    /// </summary>
    public static bool ProfileContentEquals(JsonObject existingProfile, JsonObject payloadTemplate)
    {
        // Only the template's keys are checked. Extra properties in the existing profile never
        // make the result false. Comparison is structural via `JsonNode.DeepEquals`.
        foreach (var (name, node) in payloadTemplate)
        {
            if (name == NameProperty || name == LastLoadedProperty || Array.IndexOf(CarryOverProperties, name) >= 0)
            {
                continue;
            }

            // A key that is present but null on both sides counts as equal. A key missing from the
            // existing profile is a difference.
            if (!existingProfile.TryGetPropertyValue(name, out var current)
                || !JsonNode.DeepEquals(current, node))
            {
                return false;
            }
        }

        return true;
    }

    private static JsonObject GetOrCreateChildObject(JsonObject parent, string propertyName)
    {
        if (parent[propertyName] is JsonObject child)
        {
            return child;
        }

        child = new JsonObject();
        parent[propertyName] = child;
        return child;
    }

    /// <summary>
    /// `Guid.Empty` is treated as if the property were absent.
    /// </summary>
    private static Guid? TryGetNonEmptyGuid(JsonObject parent, string propertyName)
    {
        if (parent.TryGetPropertyValue(propertyName, out var node)
            && node is JsonValue value
            && value.TryGetValue<string>(out var raw)
            && Guid.TryParse(raw, out var guid)
            && guid != Guid.Empty)
        {
            return guid;
        }

        return null;
    }
}
