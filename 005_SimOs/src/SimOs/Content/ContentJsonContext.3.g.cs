#pragma warning disable 1591

namespace SimOs.Content
{
    #nullable disable
    #pragma warning disable CS8618 // Non-nullable field is uninitialized.
    #pragma warning disable CS8601 // Possible null reference assignment.
    #pragma warning disable CS8603 // Possible null reference return.
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated JSON serialization context for AOT and trimming scenarios.
    /// </summary>
    internal sealed partial class ContentJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Led.Gradient.ArgbColor> Create_ArgbColor(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Core.Led.Gradient.ArgbColor>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Led.Gradient.ArgbColor>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SimOs.Core.Led.Gradient.ArgbColor> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) =>
                    {
                        return new SimOs.Core.Led.Gradient.ArgbColor()
                        {
                            A = (byte)args[0],
                            R = (byte)args[1],
                            G = (byte)args[2],
                            B = (byte)args[3]
                        };
                    },
                    PropertyMetadataInitializer = (JsonSerializerContext _) => ArgbColorPropInit(options),
                    ConstructorParameterMetadataInitializer = ArgbColorCtorParamInit,
                    ConstructorAttributeProviderFactory =  () => typeof(global::SimOs.Core.Led.Gradient.ArgbColor).GetConstructor(global::System.Reflection.BindingFlags.Instance |  global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null) ,SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SimOs.Core.Led.Gradient.ArgbColor>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ArgbColorPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Led.Gradient.ArgbColor),
                Converter = null,
                Getter = static (object obj) => ((global::SimOs.Core.Led.Gradient.ArgbColor)obj).A,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "A",
                JsonPropertyName = null,
                AttributeProviderFactory =  () => typeof(global::SimOs.Core.Led.Gradient.ArgbColor).GetProperty("A", global::System.Reflection.BindingFlags.Instance |  global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Led.Gradient.ArgbColor),
                Converter = null,
                Getter = static (object obj) => ((global::SimOs.Core.Led.Gradient.ArgbColor)obj).R,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "R",
                JsonPropertyName = null,
                AttributeProviderFactory =  () => typeof(global::SimOs.Core.Led.Gradient.ArgbColor).GetProperty("R", global::System.Reflection.BindingFlags.Instance |  global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Led.Gradient.ArgbColor),
                Converter = null,
                Getter = static (object obj) => ((global::SimOs.Core.Led.Gradient.ArgbColor)obj).G,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "G",
                JsonPropertyName = null,
                AttributeProviderFactory =  () => typeof(global::SimOs.Core.Led.Gradient.ArgbColor).GetProperty("G", global::System.Reflection.BindingFlags.Instance |  global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<byte>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Led.Gradient.ArgbColor),
                Converter = null,
                Getter = static (object obj) => ((global::SimOs.Core.Led.Gradient.ArgbColor)obj).B,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "B",
                JsonPropertyName = null,
                AttributeProviderFactory =  () => typeof(global::SimOs.Core.Led.Gradient.ArgbColor).GetProperty("B", global::System.Reflection.BindingFlags.Instance |  global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<byte>(options, info3);

            return properties;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ArgbColorCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "A",
                    ParameterType = typeof(byte),
                    Position = 0,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "R",
                    ParameterType = typeof(byte),
                    Position = 1,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "G",
                    ParameterType = typeof(byte),
                    Position = 2,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "B",
                    ParameterType = typeof(byte),
                    Position = 3,
                    IsNullable = false,
                    IsMemberInitializer = true,
                },
            };
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::SimOs.Core.Led.Gradient.ArgbColor>> NullableArgbColor
        {
            get => _NullableArgbColor ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::SimOs.Core.Led.Gradient.ArgbColor>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::SimOs.Core.Led.Gradient.ArgbColor>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::SimOs.Core.Led.Gradient.ArgbColor>> Create_NullableArgbColor(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::SimOs.Core.Led.Gradient.ArgbColor>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::SimOs.Core.Led.Gradient.ArgbColor>>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter? customConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::SimOs.Core.Led.Gradient.ArgbColor>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::SimOs.Core.Led.Gradient.ArgbColor>>(options, customConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>> DictionaryStringJsonComponentStyleOverrides
        {
            get => _DictionaryStringJsonComponentStyleOverrides ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>> Create_DictionaryStringJsonComponentStyleOverrides(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>, string, global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>> DictionaryStringArgbColor
        {
            get => _DictionaryStringArgbColor ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>> Create_DictionaryStringArgbColor(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::SimOs.Core.Led.Gradient.ArgbColor>, string, global::SimOs.Core.Led.Gradient.ArgbColor>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>> DictionaryStringListJsonGuideDefinition
        {
            get => _DictionaryStringListJsonGuideDefinition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>> Create_DictionaryStringListJsonGuideDefinition(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>, string, global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonGuideDefinition>>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> DictionaryStringJsonElement
        {
            get => _DictionaryStringJsonElement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> Create_DictionaryStringJsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>, string, global::System.Text.Json.JsonElement>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> DictionaryStringString
        {
            get => _DictionaryStringString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_DictionaryStringString(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>> IReadOnlyListSharePackageBasedOn
        {
            get => _IReadOnlyListSharePackageBasedOn ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>> Create_IReadOnlyListSharePackageBasedOn(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Content.Sharing.SharePackageBasedOn>, global::SimOs.Content.Sharing.SharePackageBasedOn>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> ListDouble
        {
            get => _ListDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<double>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> Create_ListDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>>? jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<double>>(options, out jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<double>> collectionInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<double>(),
                    SerializeHandler = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<double>, double>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonComponentDefinition>> ListJsonComponentDefinition
        {
            get => _ListJsonComponentDefinition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonComponentDefinition>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonComponentDefinition>));
        }
    }
}
#pragma warning restore 1591
