/*
 * Supplies System.Text.Json with metadata for three dashboard serialization types so it can read
 * and write them. For each type, a public property caches the typed metadata obtained from
 * Options.GetTypeInfo. A Create_ method either uses a converter registered in the options or
 * describes the object itself. A PropInit method lists the type's members. Member metadata is
 * built lazily: the object description holds a callback that runs PropInit only when the
 * serializer first needs the members. All three types are read the same way: an instance is built
 * with the parameterless constructor, then members are assigned one by one from camelCase JSON
 * keys.
 */
#pragma warning disable CS8618 // Non-nullable field is uninitialized. Consider declaring as nullable.
namespace SimOs.Content;

/// <summary>
/// Source-generated JSON context for AOT compatibility.
/// </summary>
internal sealed partial class ContentJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Typed metadata for JsonDismissConfig. The ??= stores the first lookup in the backing field,
    /// so only the first read goes through Options.GetTypeInfo. The cast is needed because
    /// GetTypeInfo returns the untyped JsonTypeInfo.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig> JsonDismissConfig
    {
        get => _JsonDismissConfig ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig>)Options.GetTypeInfo(typeof(global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig));
    }

    /// <summary>
    /// Builds the JsonDismissConfig metadata against the supplied options rather than the context's
    /// own Options property.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig> Create_JsonDismissConfig(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If the options carry a converter registered at run time that handles JsonDismissConfig,
        // that converter's metadata is used and the object description below is skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig> jsonTypeInfo))
        {
            // Reading creates an empty instance through the parameterless constructor, then
            // assigns each member through its setter; with no parameterized creator, no
            // constructor arguments are bound from JSON. SerializeHandler is null, so writing
            // walks the per-member metadata rather than a dedicated write routine. The member
            // initializer ignores its argument and uses the captured options.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig> objectInfo = new()
            {
                ObjectCreator = static () => new global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => JsonDismissConfigPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig>(options, objectInfo);
            // Null leaves number handling to the options-level setting instead of overriding it
            // for this type.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both branches, so the returned metadata records this context as its origin
        // whether it came from a converter or was assembled here.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns JsonDismissConfig's two members in a fixed order, Behavior then AutoDismissMs. For
    /// example, {"behavior":"x","autoDismissMs":3000} yields Behavior = "x" and AutoDismissMs =
    /// 3000. Omitting autoDismissMs means its setter is never called, so the value stays whatever
    /// the constructor gave it.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] JsonDismissConfigPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        // JsonPropertyName is the key matched in JSON; PropertyName is the C# member. The getter
        // and setter cast the boxed instance to the concrete type, so they must only receive
        // JsonDismissConfig objects. AttributeProviderFactory looks the member up by name and
        // exact type through reflection, and only when attributes are requested.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig),
            Converter = null,
            Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig)obj).Behavior,
            Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig)obj).Behavior = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Behavior",
            JsonPropertyName = "behavior",
            AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig).GetProperty("Behavior", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
        // False on both sides marks Behavior as non-nullable. When the options enable
        // RespectNullableAnnotations, writing a null Behavior or reading a JSON null into it
        // throws instead of passing the null through.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // AutoDismissMs is an int?, so a JSON null is a legal value. Unlike the string members,
        // its nullability flags are left untouched.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Int32>> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig),
            Converter = null,
            Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig)obj).AutoDismissMs,
            Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig)obj).AutoDismissMs = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "AutoDismissMs",
            JsonPropertyName = "autoDismissMs",
            AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonDismissConfig).GetProperty("AutoDismissMs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Nullable<global::System.Int32>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Int32>>(options, info1);

        return properties;
    }

    /// <summary>
    /// Same caching pattern as JsonDismissConfig: the first read stores the typed metadata, and
    /// later reads return the stored instance.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger> JsonEventTrigger
    {
        get => _JsonEventTrigger ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger>)Options.GetTypeInfo(typeof(global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger));
    }

    /// <summary>
    /// Builds JsonEventTrigger metadata the same way as Create_JsonDismissConfig. A converter from
    /// the options is tried first. Otherwise the method builds a parameterless-construction object
    /// description whose members come from JsonEventTriggerPropInit on first use.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger> Create_JsonEventTrigger(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger> objectInfo = new()
            {
                ObjectCreator = static () => new global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => JsonEventTriggerPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Lists EventName and Animation in that order. Animation holds a nested
    /// JsonAnimationDefinition. Its contents are handled by that type's own metadata, resolved
    /// through the options, not here.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] JsonEventTriggerPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String> info0 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger),
            Converter = null,
            Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger)obj).EventName,
            Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger)obj).EventName = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "EventName",
            JsonPropertyName = "eventName",
            AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger).GetProperty("EventName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
        // Under RespectNullableAnnotations, a null eventName in JSON raises an error instead of
        // setting EventName to null.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Converter is null here as well, so the nested object's converter is chosen from the
        // options for JsonAnimationDefinition rather than fixed on this member.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition> info1 = new()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger),
            Converter = null,
            Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger)obj).Animation,
            Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger)obj).Animation = value,
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Animation",
            JsonPropertyName = "animation",
            AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonEventTrigger).GetProperty("Animation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition>(options, info1);
        // Animation is also marked non-nullable, so with RespectNullableAnnotations an explicit
        // null animation is rejected. A missing key is not covered by this flag; the setter is
        // simply never called.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        return properties;
    }

    /// <summary>
    /// Cached typed metadata for JsonGridDefinition, filled on the first read and reused
    /// afterwards.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition> JsonGridDefinition
    {
        get => _JsonGridDefinition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition>)Options.GetTypeInfo(typeof(global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition));
    }

    /// <summary>
    /// Assembles JsonGridDefinition metadata with the same converter-first, construct-then-assign
    /// scheme. Its member list comes from JsonGridDefinitionPropInit when the serializer first asks
    /// for members.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition> Create_JsonGridDefinition(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition> objectInfo = new()
            {
                ObjectCreator = static () => new global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => JsonGridDefinitionPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = null
            };
            // Combines the constructor and member callbacks into the final metadata.
            // NumberHandling is then cleared, so the options' own number handling governs this
            // type.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SimOs.Core.Dashboard.Serialization.JsonGridDefinition>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // Recorded as the origin on both branches, matching the other Create_ methods, before the
        // metadata is handed back to the caller.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
