#pragma warning disable CS0162

using System.Text.Json.Serialization.Metadata;

namespace SimOs.Content
{
    internal sealed partial class ContentJsonContext : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] JsonScreenSwitchRulePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule)obj).TargetScreenId,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule)obj).TargetScreenId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetScreenId",
                JsonPropertyName = "targetScreenId",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule).GetProperty("TargetScreenId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule)obj).Condition,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule)obj).Condition = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Condition",
                JsonPropertyName = "condition",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule).GetProperty("Condition", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression), global::System.Array.Empty<global::System.Type>(), null)
            });
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule)obj).Priority,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule)obj).Priority = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Priority",
                JsonPropertyName = "priority",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonScreenSwitchRule).GetProperty("Priority", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            });

            return properties;
        }

        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides> JsonSurfaceStyleOverrides
        {
            get => _JsonSurfaceStyleOverrides ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides>)Options.GetTypeInfo(typeof(global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides));
        }

        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides> Create_JsonSurfaceStyleOverrides(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides>(options, out JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides>(options, new JsonObjectInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides>
                {
                    ObjectCreator = static () => new global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => JsonSurfaceStyleOverridesPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonSurfaceStyleOverrides).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = null
                });
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

    }
}
