/*
 * Supplies System.Text.Json contract metadata and direct write paths for device diagnostics inside
 * the partial DiagnosticsBundleJsonContext. It covers two enums and their nullable forms, the LED
 * and watchdog diagnostic records, and read-only lists of bytes and EEPROM region dumps. Each
 * public property resolves its JsonTypeInfo through Options on first read and caches it in a
 * backing field. The Create_ methods build that info for one options instance, deferring to any
 * converter registered on those options. Object types pair a property-initializer array with a
 * constructor-parameter list for reading and a serialize handler that writes straight to a
 * Utf8JsonWriter.
 */
#nullable enable
#pragma warning disable CS1591
namespace SimOs.Core.Diagnostics;

internal partial class DiagnosticsBundleJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.McuResetReason> McuResetReason => _McuResetReason ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.McuResetReason>)Options.GetTypeInfo(typeof(global::SimOs.Shared.Devices.McuResetReason));

    /// <summary>
    /// Builds the type info for the McuResetReason enum. It is a plain value type, so no property
    /// or constructor metadata is needed, only a converter.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.McuResetReason> Create_McuResetReason(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter supplied through the options for this exact type wins. The default is built
        // only when the lookup fails, so callers can swap the wire format without touching this
        // context.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Shared.Devices.McuResetReason>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.McuResetReason> jsonTypeInfo))
        {
            // The library's enum converter is used here. Unless the options ask otherwise, it
            // reads and writes the enum's underlying integer value rather than its member name.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SimOs.Shared.Devices.McuResetReason>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::SimOs.Shared.Devices.McuResetReason>(options));
        }
        // This is set in both branches, so even a runtime-converter info is tagged as resolved by
        // this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns the six property descriptors for LedDiagnostics, in the same order the serialize
    /// handler writes them. The metadata is used on paths that walk properties, such as reading,
    /// and each entry pairs a typed getter with the property's name and its reflection lookup.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LedDiagnosticsPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length must equal the number of descriptors filled below. A slot left unfilled would
        // stay null in the returned array.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            // Setter is null because Frames has no setter. A deserialized value can only enter
            // through the constructor parameter at position 0. The AttributeProviderFactory defers
            // the reflection lookup until attribute data is actually asked for.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Shared.Devices.LedDiagnostics),
            Converter = null,
            Getter = static obj => ((global::SimOs.Shared.Devices.LedDiagnostics)obj).Frames,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Frames",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.LedDiagnostics).GetProperty("Frames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // CreatePropertyInfo binds the raw values to the options, so the result belongs to that
        // options instance only.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            // Drops is read-only like Frames and is supplied through constructor position 1.
            // NumberHandling is null, so no property-level override of number reading or writing
            // applies.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Shared.Devices.LedDiagnostics),
            Converter = null,
            Getter = static obj => ((global::SimOs.Shared.Devices.LedDiagnostics)obj).Drops,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Drops",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.LedDiagnostics).GetProperty("Drops", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Slot 1 keeps the property order aligned with the writer in the serialize handler.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            // MaxRenderMicroseconds is a uint count like the two before it. It is filled only
            // through constructor position 2.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Shared.Devices.LedDiagnostics),
            Converter = null,
            Getter = static obj => ((global::SimOs.Shared.Devices.LedDiagnostics)obj).MaxRenderMicroseconds,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MaxRenderMicroseconds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.LedDiagnostics).GetProperty("MaxRenderMicroseconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Slot 2 closes the three non-nullable counters, and the remaining three slots hold
        // nullable values.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint?>
        {
            // ScreenSwitchOns is an init-only uint?. Assigning it after construction is not
            // possible on this path, so the setter throws. Reading fills it instead through the
            // member-initializer entry at position 3 of the constructor-parameter list.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Shared.Devices.LedDiagnostics),
            Converter = null,
            Getter = static obj => ((global::SimOs.Shared.Devices.LedDiagnostics)obj).ScreenSwitchOns,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ScreenSwitchOns",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.LedDiagnostics).GetProperty("ScreenSwitchOns", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // The nullable descriptors use uint? as their type argument, so a JSON null is a legal
        // value for them.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint?>(options, info3);

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint?>
        {
            // DropsAfterScreenSwitchOn is init-only and nullable, handled like ScreenSwitchOns.
            // Its value arrives through the member-initializer entry at position 4.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Shared.Devices.LedDiagnostics),
            Converter = null,
            Getter = static obj => ((global::SimOs.Shared.Devices.LedDiagnostics)obj).DropsAfterScreenSwitchOn,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DropsAfterScreenSwitchOn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.LedDiagnostics).GetProperty("DropsAfterScreenSwitchOn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Slot 4 holds the second of the three init-only properties.
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint?>(options, info4);

        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint?>
        {
            // RefusedLedPackets is the last init-only nullable property. It maps to
            // member-initializer position 5.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Shared.Devices.LedDiagnostics),
            Converter = null,
            Getter = static obj => ((global::SimOs.Shared.Devices.LedDiagnostics)obj).RefusedLedPackets,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RefusedLedPackets",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.LedDiagnostics).GetProperty("RefusedLedPackets", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Slot 5 is the final index of the six-element array.
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint?>(options, info5);

        // The caller receives the array as built. Its order is what metadata-driven paths follow.
        return properties;
    }

    /// <summary>
    /// Writes a LedDiagnostics as one JSON object with a fixed member order, without consulting the
    /// property metadata. Names come from the PropName_ fields, not from the PropertyName strings
    /// in the descriptors, so the two name sources are separate.
    /// </summary>
    private void LedDiagnosticsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SimOs.Shared.Devices.LedDiagnostics? value)
    {
        // A null record becomes a JSON null literal instead of an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // The three uint counters are written directly as numbers. For example, Frames = 120
        // produces a number member with value 120.
        writer.WriteStartObject();
        writer.WriteNumber(PropName_frames, value.Frames);
        writer.WriteNumber(PropName_drops, value.Drops);
        writer.WriteNumber(PropName_maxRenderMicroseconds, value.MaxRenderMicroseconds);
        // Nullable members are written as a name followed by a value serialized through the shared
        // NullableUInt32 info. A null value still emits the member, with null as its value; for
        // example, ScreenSwitchOns = null yields that name followed by null, and 3 yields 3.
        writer.WritePropertyName(PropName_screenSwitchOns);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.ScreenSwitchOns, NullableUInt32);
        writer.WritePropertyName(PropName_dropsAfterScreenSwitchOn);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.DropsAfterScreenSwitchOn, NullableUInt32);
        writer.WritePropertyName(PropName_refusedLedPackets);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.RefusedLedPackets, NullableUInt32);
        // The object is closed only after all six members are written, so the output always
        // carries every member, in the same order.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes LedDiagnostics construction for reading. Positions 0 to 2 are real constructor
    /// parameters, and positions 3 to 5 are init-only properties assigned as member initializers.
    /// Position indexes the argument slot the reader fills for each entry.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] LedDiagnosticsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // The lowercase names match the constructor's parameter names. None of these has a
            // default value and none accepts null, because each is a plain uint.
            Name = "frames",
            ParameterType = typeof(uint),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "drops",
            ParameterType = typeof(uint),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "maxRenderMicroseconds",
            ParameterType = typeof(uint),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "ScreenSwitchOns",
            ParameterType = typeof(uint?),
            Position = 3,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "DropsAfterScreenSwitchOn",
            ParameterType = typeof(uint?),
            Position = 4,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "RefusedLedPackets",
            ParameterType = typeof(uint?),
            Position = 5,
            IsNullable = true,
            IsMemberInitializer = true,
        }};

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WatchdogDiagnostics> WatchdogDiagnostics => _WatchdogDiagnostics ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WatchdogDiagnostics>)Options.GetTypeInfo(typeof(global::SimOs.Shared.Devices.WatchdogDiagnostics));

    /// <summary>
    /// Builds the object type info for WatchdogDiagnostics. It is constructed through its two-uint
    /// constructor and written through the direct serialize handler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WatchdogDiagnostics> Create_WatchdogDiagnostics(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered on the options for this type replaces everything below. Only the
        // resolver tag is still applied to it.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Shared.Devices.WatchdogDiagnostics>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WatchdogDiagnostics> jsonTypeInfo))
        {
            // The values gathered here tie together the creator, the property and constructor
            // initializers, and the write handler for one options instance.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SimOs.Shared.Devices.WatchdogDiagnostics>
            {
                // ObjectCreator is null, so no parameterless construction path is offered.
                // Instances come only from the parameterized creator, which unboxes the two
                // argument slots. For example, args holding 5u and 1u yield new
                // WatchdogDiagnostics(5, 1). The property initializer ignores its own argument and
                // uses the captured options.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::SimOs.Shared.Devices.WatchdogDiagnostics((uint)args[0]!, (uint)args[1]!),
                PropertyMetadataInitializer = _ => WatchdogDiagnosticsPropInit(options),
                ConstructorParameterMetadataInitializer = WatchdogDiagnosticsCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.WatchdogDiagnostics).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: new[] { typeof(uint), typeof(uint) }, modifiers: null),
                SerializeHandler = WatchdogDiagnosticsSerializeHandler
            };

            // CreateObjectInfo combines the gathered values into the typed info for these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SimOs.Shared.Devices.WatchdogDiagnostics>(options, objectInfo);
            // A null NumberHandling adds no type-level override, so whatever the options specify
            // applies.
            jsonTypeInfo.NumberHandling = null;
        }
        // The tag is applied on both branches, as in the other Create_ methods.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns the two read-only property descriptors of WatchdogDiagnostics, in the order the
    /// handler writes them.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WatchdogDiagnosticsPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length is two, one slot for each descriptor filled below.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            // Refreshes has no setter. A read value enters only through constructor position 0.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Shared.Devices.WatchdogDiagnostics),
            Converter = null,
            Getter = static obj => ((global::SimOs.Shared.Devices.WatchdogDiagnostics)obj).Refreshes,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Refreshes",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.WatchdogDiagnostics).GetProperty("Refreshes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Slot 0 matches the first member written by the serialize handler.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<uint>
        {
            // Misses is likewise read-only and supplied through constructor position 1.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SimOs.Shared.Devices.WatchdogDiagnostics),
            Converter = null,
            Getter = static obj => ((global::SimOs.Shared.Devices.WatchdogDiagnostics)obj).Misses,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Misses",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.WatchdogDiagnostics).GetProperty("Misses", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(uint), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Slot 1 is the last of the two.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<uint>(options, info1);

        // The array has no empty slots when it is returned.
        return properties;
    }

    /// <summary>
    /// Writes a WatchdogDiagnostics as an object with two number members. A null record becomes a
    /// JSON null.
    /// </summary>
    private void WatchdogDiagnosticsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SimOs.Shared.Devices.WatchdogDiagnostics? value)
    {
        // The null check comes before the object is opened, so a null record never leaves a
        // half-written object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // No nullable members are present, so both values are written directly without going
        // through another type info.
        writer.WriteStartObject();
        // For example, Refreshes = 40 and Misses = 2 write two number members with the values 40
        // and 2, in that order.
        writer.WriteNumber(PropName_refreshes, value.Refreshes);
        writer.WriteNumber(PropName_misses, value.Misses);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lists the two constructor parameters in positional order. The creator reads args[0] and
    /// args[1] according to these positions.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WatchdogDiagnosticsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Neither parameter has a default or accepts null, because both are plain uint.
            Name = "refreshes",
            ParameterType = typeof(uint),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "misses",
            ParameterType = typeof(uint),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        }};

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WheelBootReason> WheelBootReason => _WheelBootReason ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WheelBootReason>)Options.GetTypeInfo(typeof(global::SimOs.Shared.Devices.WheelBootReason));

    /// <summary>
    /// Builds the enum info for WheelBootReason in the same way as McuResetReason.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WheelBootReason> Create_WheelBootReason(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime converter from the options takes precedence over the default.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Shared.Devices.WheelBootReason>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WheelBootReason> jsonTypeInfo))
        {
            // The default enum converter handles the underlying integer values unless the options
            // add a different one.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SimOs.Shared.Devices.WheelBootReason>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::SimOs.Shared.Devices.WheelBootReason>(options));
        }
        // The info is tagged with this context whichever branch produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.McuResetReason?> NullableMcuResetReason => _NullableMcuResetReason ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.McuResetReason?>)Options.GetTypeInfo(typeof(global::SimOs.Shared.Devices.McuResetReason?));

    /// <summary>
    /// Builds the info for the nullable form of McuResetReason.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.McuResetReason?> Create_NullableMcuResetReason(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered for the nullable type itself is checked first.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Shared.Devices.McuResetReason?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.McuResetReason?> jsonTypeInfo))
        {
            // GetNullableConverter wraps the converter for the underlying enum. A null value maps
            // to JSON null, and any other value is handed to the enum converter.
            global::System.Text.Json.Serialization.JsonConverter<global::SimOs.Shared.Devices.McuResetReason?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::SimOs.Shared.Devices.McuResetReason>(options);
            // The wrapped converter is registered as a plain value info for McuResetReason?.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SimOs.Shared.Devices.McuResetReason?>(options, converter);
        }
        // The tag is set after either branch.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WheelBootReason?> NullableWheelBootReason => _NullableWheelBootReason ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WheelBootReason?>)Options.GetTypeInfo(typeof(global::SimOs.Shared.Devices.WheelBootReason?));

    /// <summary>
    /// Builds the info for WheelBootReason? in the same way as the nullable McuResetReason above.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WheelBootReason?> Create_NullableWheelBootReason(global::System.Text.Json.JsonSerializerOptions options)
    {
        // An options-level converter for the nullable type takes precedence.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Shared.Devices.WheelBootReason?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.WheelBootReason?> jsonTypeInfo))
        {
            // Null is handled by the wrapper, and non-null values go to the enum converter for
            // WheelBootReason.
            global::System.Text.Json.Serialization.JsonConverter<global::SimOs.Shared.Devices.WheelBootReason?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::SimOs.Shared.Devices.WheelBootReason>(options);
            // The wrapped converter becomes the value info for WheelBootReason?.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SimOs.Shared.Devices.WheelBootReason?>(options, converter);
        }
        // The tag is applied on both paths.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<byte>> IReadOnlyListByte => _IReadOnlyListByte ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<byte>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<byte>));

    /// <summary>
    /// Builds collection info for a read-only list of bytes. The list is treated as an enumerable
    /// of byte elements.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<byte>> Create_IReadOnlyListByte(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime converter registered for IReadOnlyList<byte> replaces the collection handling
        // below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<byte>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<byte>> jsonTypeInfo))
        {
            // Only a write handler is supplied for this collection.
            var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<byte>>
            {
                // ObjectCreator is null, so this info offers no factory for creating a list
                // instance.
                ObjectCreator = null,
                SerializeHandler = IReadOnlyListByteSerializeHandler,
            };

            // The second type argument names the element type, byte, that the collection holds.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<byte>, byte>(options, collectionInfo);
            // No collection-level number handling is set, so the options' setting applies to the
            // elements.
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes the list as a JSON array of numbers, one per byte, rather than as a single encoded
    /// string. For example, the bytes 1, 16 and 255 become [1,16,255].
    /// </summary>
    private void IReadOnlyListByteSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<byte>? value)
    {
        // A null list becomes a JSON null, not an empty array.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // An empty list yields an empty array.
        writer.WriteStartArray();
        // Elements are written in enumeration order, so the list's order is kept.
        foreach (var item in value)
        {
            // Each byte is written as its decimal value, from 0 to 255.
            writer.WriteNumberValue(item);
        }

        // The array is closed after the last element. The writer is left positioned for whatever
        // the caller writes next.
        writer.WriteEndArray();
    }

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Core.Devices.Adapters.EepromRegionDump>> IReadOnlyListEepromRegionDump => _IReadOnlyListEepromRegionDump ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Core.Devices.Adapters.EepromRegionDump>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Core.Devices.Adapters.EepromRegionDump>));

}
