#pragma warning disable 169
#nullable enable
namespace SimOs.Content {
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    
    internal sealed partial class ContentJsonContext : JsonSerializerContext
    {
        private static JsonPropertyInfo[] SharePackageBasedOnPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Content.Sharing.SharePackageBasedOn),
                Converter = null,
                Getter = static obj => ((global::SimOs.Content.Sharing.SharePackageBasedOn)obj).CatalogItemId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CatalogItemId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SimOs.Content.Sharing.SharePackageBasedOn).GetProperty("CatalogItemId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Content.Sharing.SharePackageBasedOn),
                Converter = null,
                Getter = static obj => ((global::SimOs.Content.Sharing.SharePackageBasedOn)obj).CatalogVersion,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CatalogVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SimOs.Content.Sharing.SharePackageBasedOn).GetProperty("CatalogVersion", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Content.Sharing.SharePackageBasedOn),
                Converter = null,
                Getter = static obj => ((global::SimOs.Content.Sharing.SharePackageBasedOn)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SimOs.Content.Sharing.SharePackageBasedOn).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Content.Sharing.SharePackageBasedOn),
                Converter = null,
                Getter = static obj => ((global::SimOs.Content.Sharing.SharePackageBasedOn)obj).Handle,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Handle",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SimOs.Content.Sharing.SharePackageBasedOn).GetProperty("Handle", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            return properties;
        }

        private static JsonParameterInfoValues[] SharePackageBasedOnCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "CatalogItemId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "CatalogVersion",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Handle",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        public JsonTypeInfo<global::SimOs.Content.Sharing.SharePackageLicense> SharePackageLicense => _SharePackageLicense ??= (JsonTypeInfo<global::SimOs.Content.Sharing.SharePackageLicense>)Options.GetTypeInfo(typeof(global::SimOs.Content.Sharing.SharePackageLicense));

        private JsonTypeInfo<global::SimOs.Content.Sharing.SharePackageLicense> Create_SharePackageLicense(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Content.Sharing.SharePackageLicense>(options, out JsonTypeInfo<global::SimOs.Content.Sharing.SharePackageLicense> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::SimOs.Content.Sharing.SharePackageLicense>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::SimOs.Content.Sharing.SharePackageLicense((string)args[0], (global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>)args[1]),
                    PropertyMetadataInitializer = _ => SharePackageLicensePropInit(options),
                    ConstructorParameterMetadataInitializer = SharePackageLicenseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Content.Sharing.SharePackageLicense).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>)}, null),
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SimOs.Content.Sharing.SharePackageLicense>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] SharePackageLicensePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
        
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Content.Sharing.SharePackageLicense),
                Converter = null,
                Getter = static obj => ((global::SimOs.Content.Sharing.SharePackageLicense)obj).License,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "License",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SimOs.Content.Sharing.SharePackageLicense).GetProperty("License", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
        
            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Content.Sharing.SharePackageLicense),
                Converter = null,
                Getter = static obj => ((global::SimOs.Content.Sharing.SharePackageLicense)obj).BasedOn,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BasedOn",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SimOs.Content.Sharing.SharePackageLicense).GetProperty("BasedOn", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
        
            return properties;
        }

        private static JsonParameterInfoValues[] SharePackageLicenseCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "License",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "BasedOn",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        public JsonTypeInfo<global::SimOs.Core.Conditions.ThresholdNotation> ThresholdNotation => _ThresholdNotation ??= (JsonTypeInfo<global::SimOs.Core.Conditions.ThresholdNotation>)Options.GetTypeInfo(typeof(global::SimOs.Core.Conditions.ThresholdNotation));

        private JsonTypeInfo<global::SimOs.Core.Conditions.ThresholdNotation> Create_ThresholdNotation(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter(options, out JsonTypeInfo<global::SimOs.Core.Conditions.ThresholdNotation>? jsonTypeInfo))
            {
                var stringEnumConverter = new JsonStringEnumConverter<global::SimOs.Core.Conditions.ThresholdNotation>();
                JsonConverter converter = ExpandConverter(typeof(global::SimOs.Core.Conditions.ThresholdNotation), stringEnumConverter, options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::SimOs.Core.Conditions.ThresholdNotation>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::System.Nullable<global::SimOs.Core.Conditions.ThresholdNotation>> NullableThresholdNotation => _NullableThresholdNotation ??= (JsonTypeInfo<global::System.Nullable<global::SimOs.Core.Conditions.ThresholdNotation>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::SimOs.Core.Conditions.ThresholdNotation>));

        private JsonTypeInfo<global::System.Nullable<global::SimOs.Core.Conditions.ThresholdNotation>> Create_NullableThresholdNotation(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::SimOs.Core.Conditions.ThresholdNotation>>(options, out JsonTypeInfo<global::System.Nullable<global::SimOs.Core.Conditions.ThresholdNotation>> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::SimOs.Core.Conditions.ThresholdNotation>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::SimOs.Core.Conditions.ThresholdNotation>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::SimOs.Core.Dashboard.Components.ComponentLengthUnit> ComponentLengthUnit => _ComponentLengthUnit ??= (JsonTypeInfo<global::SimOs.Core.Dashboard.Components.ComponentLengthUnit>)Options.GetTypeInfo(typeof(global::SimOs.Core.Dashboard.Components.ComponentLengthUnit));

        private JsonTypeInfo<global::SimOs.Core.Dashboard.Components.ComponentLengthUnit> Create_ComponentLengthUnit(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Dashboard.Components.ComponentLengthUnit>(options, out JsonTypeInfo<global::SimOs.Core.Dashboard.Components.ComponentLengthUnit> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::SimOs.Core.Dashboard.Components.ComponentLengthUnit>(options, JsonMetadataServices.GetEnumConverter<global::SimOs.Core.Dashboard.Components.ComponentLengthUnit>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition> JsonAnimationDefinition => _JsonAnimationDefinition ??= (JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition>)Options.GetTypeInfo(typeof(global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition));

        private JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition> Create_JsonAnimationDefinition(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition>(options, out JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition>
                {
                    ObjectCreator = static () => new global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => JsonAnimationDefinitionPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SimOs.Core.Dashboard.Serialization.JsonAnimationDefinition>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore 169
