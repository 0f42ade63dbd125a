using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System;
using System.Text.Json.Nodes;
using SimOs.Core.Conditions;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Led.Gradient;
using SimOs.Content.Sharing;

namespace SimOs.Content
{
    /// <summary>
    /// Source-generated <see cref="JsonSerializerContext"/> for the SimOS.Content assembly.
    /// </summary>
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(JsonDashboardLayout))]
    [JsonSerializable(typeof(JsonPodPlacement))]
    [JsonSerializable(typeof(JsonPopupDefinition))]
    [JsonSerializable(typeof(JsonOverlayDefinition))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(SharePackageLicense))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class ContentJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool>? _Boolean;

        public JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<bool?>? _NullableBoolean;

        public JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                JsonConverter jsonConverter = JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, jsonConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<byte>? _Byte;

        public JsonTypeInfo<byte> Byte
        {
            get => _Byte ??= (JsonTypeInfo<byte>)Options.GetTypeInfo(typeof(byte));
        }

        private JsonTypeInfo<byte> Create_Byte(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<byte>(options, out JsonTypeInfo<byte> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<byte>(options, JsonMetadataServices.ByteConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<double>? _Double;

        public JsonTypeInfo<double> Double
        {
            get => _Double ??= (JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
        }

        private JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out JsonTypeInfo<double> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double>(options, JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<double?>? _NullableDouble;

        public JsonTypeInfo<double?> NullableDouble
        {
            get => _NullableDouble ??= (JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));
        }

        private JsonTypeInfo<double?> Create_NullableDouble(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out JsonTypeInfo<double?> jsonTypeInfo))
            {
                JsonConverter jsonConverter = JsonMetadataServices.GetNullableConverter<double>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<double?>(options, jsonConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<SharePackageBasedOn>? _SharePackageBasedOn;

        public JsonTypeInfo<SharePackageBasedOn> SharePackageBasedOn
        {
            get => _SharePackageBasedOn ??= (JsonTypeInfo<SharePackageBasedOn>)Options.GetTypeInfo(typeof(SharePackageBasedOn));
        }

        private JsonTypeInfo<SharePackageBasedOn> Create_SharePackageBasedOn(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<SharePackageBasedOn>(options, out JsonTypeInfo<SharePackageBasedOn> jsonTypeInfo))
            {
                JsonObjectInfoValues<SharePackageBasedOn> objectInfo = new JsonObjectInfoValues<SharePackageBasedOn>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new SharePackageBasedOn((System.Guid)args[0], (int)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => SharePackageBasedOnPropInit(options),
                    ConstructorParameterMetadataInitializer = SharePackageBasedOnCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(SharePackageBasedOn).GetConstructor(InstanceMemberBindingFlags, binder: null, [typeof(System.Guid), typeof(int), typeof(string), typeof(string)], null),
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SharePackageBasedOn>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<SharePackageLicense>? _SharePackageLicense;

        private JsonTypeInfo<ThresholdNotation>? _ThresholdNotation;

        private JsonTypeInfo<ThresholdNotation?>? _NullableThresholdNotation;

        private JsonTypeInfo<ComponentLengthUnit>? _ComponentLengthUnit;

        private JsonTypeInfo<JsonAnimationDefinition>? _JsonAnimationDefinition;

        private JsonTypeInfo<JsonComponentDefinition>? _JsonComponentDefinition;

        private JsonTypeInfo<JsonComponentGlow>? _JsonComponentGlow;

        private JsonTypeInfo<JsonComponentLength>? _JsonComponentLength;

        private JsonTypeInfo<JsonComponentLength?>? _NullableJsonComponentLength;

        private JsonTypeInfo<JsonComponentShadow>? _JsonComponentShadow;

        private JsonTypeInfo<JsonComponentStyleOverrides>? _JsonComponentStyleOverrides;

        private JsonTypeInfo<JsonComponentTemplate>? _JsonComponentTemplate;

        private JsonTypeInfo<JsonConditionalRule>? _JsonConditionalRule;

        private JsonTypeInfo<JsonConditionalRuleBand>? _JsonConditionalRuleBand;

        private JsonTypeInfo<JsonConditionalRuleBandEntry>? _JsonConditionalRuleBandEntry;

        private JsonTypeInfo<JsonConditionExpression>? _JsonConditionExpression;

        private JsonTypeInfo<JsonDashboardColorway>? _JsonDashboardColorway;

        private JsonTypeInfo<JsonDashboardLayout>? _JsonDashboardLayout;

        private JsonTypeInfo<JsonDashboardScreen>? _JsonDashboardScreen;

        private JsonTypeInfo<JsonDashboardTheme>? _JsonDashboardTheme;

        private JsonTypeInfo<JsonDismissConfig>? _JsonDismissConfig;

        private JsonTypeInfo<JsonEventTrigger>? _JsonEventTrigger;

        private JsonTypeInfo<JsonGridDefinition>? _JsonGridDefinition;

        private JsonTypeInfo<JsonGridTrackDefinition>? _JsonGridTrackDefinition;

        private JsonTypeInfo<JsonGuideDefinition>? _JsonGuideDefinition;

        private JsonTypeInfo<JsonOverlayDefinition>? _JsonOverlayDefinition;

        private JsonTypeInfo<JsonOverlayElementDefinition>? _JsonOverlayElementDefinition;

        private JsonTypeInfo<JsonOverlayElementStyleOverrides>? _JsonOverlayElementStyleOverrides;

        private JsonTypeInfo<JsonOverlayLayoutDefinition>? _JsonOverlayLayoutDefinition;

        private JsonTypeInfo<JsonPodPlacement>? _JsonPodPlacement;

        private JsonTypeInfo<JsonPodStyleOverrides>? _JsonPodStyleOverrides;

        private JsonTypeInfo<JsonPopupDefinition>? _JsonPopupDefinition;

        private JsonTypeInfo<JsonScreenCycleConfig>? _JsonScreenCycleConfig;

        private JsonTypeInfo<JsonScreenLayer>? _JsonScreenLayer;

        private JsonTypeInfo<JsonScreenSwitchRule>? _JsonScreenSwitchRule;

        private JsonTypeInfo<JsonSurfaceStyleOverrides>? _JsonSurfaceStyleOverrides;

        private JsonTypeInfo<JsonTriggerDefinition>? _JsonTriggerDefinition;

        private JsonTypeInfo<JsonZoneMarkerDefinition>? _JsonZoneMarkerDefinition;

        private JsonTypeInfo<ThemeColorValue>? _ThemeColorValue;

        private JsonTypeInfo<ArgbColor>? _ArgbColor;

        private JsonTypeInfo<ArgbColor?>? _NullableArgbColor;

        private JsonTypeInfo<Dictionary<string, JsonComponentStyleOverrides>>? _DictionaryStringJsonComponentStyleOverrides;

        private JsonTypeInfo<Dictionary<string, ArgbColor>>? _DictionaryStringArgbColor;

        private JsonTypeInfo<Dictionary<string, List<JsonGuideDefinition>>>? _DictionaryStringListJsonGuideDefinition;

        private JsonTypeInfo<Dictionary<string, JsonElement>>? _DictionaryStringJsonElement;

        private JsonTypeInfo<Dictionary<string, string>>? _DictionaryStringString;

        private JsonTypeInfo<IReadOnlyList<SharePackageBasedOn>>? _IReadOnlyListSharePackageBasedOn;

        private JsonTypeInfo<List<double>>? _ListDouble;

        private JsonTypeInfo<List<JsonComponentDefinition>>? _ListJsonComponentDefinition;

        private JsonTypeInfo<List<JsonComponentTemplate>>? _ListJsonComponentTemplate;

        private JsonTypeInfo<List<JsonConditionalRule>>? _ListJsonConditionalRule;

        private JsonTypeInfo<List<JsonConditionalRuleBand>>? _ListJsonConditionalRuleBand;

        private JsonTypeInfo<List<JsonConditionalRuleBandEntry>>? _ListJsonConditionalRuleBandEntry;

        private JsonTypeInfo<List<JsonConditionExpression>>? _ListJsonConditionExpression;

        private JsonTypeInfo<List<JsonDashboardColorway>>? _ListJsonDashboardColorway;

        private JsonTypeInfo<List<JsonDashboardScreen>>? _ListJsonDashboardScreen;

        private JsonTypeInfo<List<JsonEventTrigger>>? _ListJsonEventTrigger;

        private JsonTypeInfo<List<JsonGridTrackDefinition>>? _ListJsonGridTrackDefinition;

        private JsonTypeInfo<List<JsonGuideDefinition>>? _ListJsonGuideDefinition;

        private JsonTypeInfo<List<JsonOverlayDefinition>>? _ListJsonOverlayDefinition;

        private JsonTypeInfo<List<JsonOverlayElementDefinition>>? _ListJsonOverlayElementDefinition;

        private JsonTypeInfo<List<JsonOverlayLayoutDefinition>>? _ListJsonOverlayLayoutDefinition;

        private JsonTypeInfo<List<JsonPodPlacement>>? _ListJsonPodPlacement;

        private JsonTypeInfo<List<JsonPopupDefinition>>? _ListJsonPopupDefinition;

        private JsonTypeInfo<List<JsonScreenLayer>>? _ListJsonScreenLayer;

        private JsonTypeInfo<List<JsonScreenSwitchRule>>? _ListJsonScreenSwitchRule;

        private JsonTypeInfo<List<JsonZoneMarkerDefinition>>? _ListJsonZoneMarkerDefinition;

        private JsonTypeInfo<List<string>>? _ListString;

        private JsonTypeInfo<DateTimeOffset>? _DateTimeOffset;

        private JsonTypeInfo<DateTimeOffset?>? _NullableDateTimeOffset;

        private JsonTypeInfo<Guid>? _Guid;

        private JsonTypeInfo<JsonElement>? _JsonElement;

        private JsonTypeInfo<int>? _Int32;

        private JsonTypeInfo<int?>? _NullableInt32;

        private JsonTypeInfo<int[]>? _Int32Array;

        private JsonTypeInfo<string>? _String;

        private const System.Reflection.BindingFlags InstanceMemberBindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        internal static JsonTypeInfo<T> TypeInfo<T>(JsonSerializerOptions options)
        {
            return (JsonTypeInfo<T>)options.GetTypeInfo(typeof(T));
        }

        internal static JsonSerializerOptions Resolving(JsonSerializerOptions options)
        {
            options.TypeInfoResolver = Default;
            options.MakeReadOnly();
            return options;
        }
    }
}
