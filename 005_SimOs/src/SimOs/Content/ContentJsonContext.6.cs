/*
 * Builds the System.Text.Json property metadata for JsonComponentStyleOverrides inside the
 * ContentJsonContext serializer context, so the serializer can read and write its seventy style
 * properties through direct getter and setter delegates instead of discovering them by reflection.
 * The context runs in metadata mode, so serialization walks the JsonPropertyInfo array this method
 * returns, calling each entry's getter, setter and the converter chosen for its type. The single
 * method needs the JsonSerializerOptions in use, because every CreatePropertyInfo call binds its
 * property to those options. Turning off nullable annotations here is why reference-typed members
 * appear as plain string or Dictionary while value types keep Nullable<T>.
 */
#nullable disable annotations
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable IL2026, IL3050 // Suppress trimming and AOT code generation warnings. See https://github.com/dotnet/runtime/issues/61040

namespace SimOs.Content
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated JSON serialization context for zero-reflection serialization.
    /// </summary>
    [JsonSourceGenerationOptions(GenerationMode = JsonSourceGenerationMode.Metadata)]
    [JsonSerializable(typeof(global::SimOs.Core.Dashboard.Serialization.JsonDashboardLayout))]
    [JsonSerializable(typeof(global::SimOs.Core.Dashboard.Serialization.JsonPodPlacement))]
    [JsonSerializable(typeof(global::SimOs.Core.Dashboard.Serialization.JsonPopupDefinition))]
    [JsonSerializable(typeof(global::SimOs.Core.Dashboard.Serialization.JsonOverlayDefinition))]
    [JsonSerializable(typeof(global::System.Collections.Generic.Dictionary<string, string>))]
    [JsonSerializable(typeof(global::SimOs.Content.Sharing.SharePackageLicense))]
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    internal sealed partial class ContentJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Takes the options the serializer is running with and returns one JsonPropertyInfo for
        /// each serialized property of JsonComponentStyleOverrides, seventy in all. The method
        /// holds no state, so every call builds a fresh array, fresh delegates bound to fresh
        /// JsonPropertyInfo objects, and five fresh JsonComponentLengthConverter instances. The
        /// work is purely declarative: each block fills a JsonPropertyInfoValues record and hands
        /// it to JsonMetadataServices.CreatePropertyInfo, which turns it into the runtime property
        /// descriptor stored at the next array index.
        /// </summary>
        private static JsonPropertyInfo[] JsonComponentStyleOverridesPropInit(JsonSerializerOptions options)
        {
            // The length of seventy must match the highest index written below, properties[69],
            // plus one. Adding a property to the type therefore means enlarging this array and
            // adding a block that fills the new slot. The blocks fill slots in strict index order
            // from 0 to 69, and that order is the order in which the properties are listed to the
            // serializer.
            var properties = new JsonPropertyInfo[70];
            // Slot 0, BackgroundColor, shows the pattern every block follows: the type argument is
            // the property's CLR type, DeclaringType names the owning class, the Getter and Setter
            // delegates read and write the value, and the two name fields give the CLR name and
            // the JSON key. For ThemeColorValue properties Converter is left null, so the
            // converter comes from whatever metadata the options resolve for ThemeColorValue
            // itself.
            var info0 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // IsProperty true marks this as a property rather than a field, IsPublic true
                // means no JsonInclude attribute is needed for it to be serialized, and IsVirtual
                // false tells the serializer there is no override to reconcile with a base
                // declaration. These three flags are identical in every block below, because all
                // seventy members are public, non-virtual instance properties.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BackgroundColor",
                JsonPropertyName = "backgroundColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BackgroundColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo binds the values to the options passed in. For example, reading
            // {"backgroundColor": ...} makes the serializer look up the key backgroundColor,
            // deserialize the value as a ThemeColorValue and pass it to the Setter above. Writing
            // an instance calls the Getter and emits the result under the same key.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info0);
            // ForegroundColor occupies slot 1. The Getter and Setter cast the incoming object to
            // JsonComponentStyleOverrides. The serializer passes only instances of the
            // DeclaringType to these delegates, so the cast holds for every call the serializer
            // makes; handing any other object to the delegates directly would raise
            // InvalidCastException.
            var info1 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // IgnoreCondition null defers the decision about skipping values to the options.
                // With DefaultIgnoreCondition set to WhenWritingNull, a null ForegroundColor is
                // left out of the output. With the default of Never, it is written as
                // "foregroundColor": null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ForegroundColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ForegroundColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ForegroundColor",
                JsonPropertyName = "foregroundColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("ForegroundColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Because slot 1 follows slot 0, a serialized object starts with backgroundColor and
            // then foregroundColor, before any later property. Swapping two blocks would swap
            // their keys in the output JSON. Reading is unaffected, since incoming keys are
            // matched by name and not by position.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info1);
            // TextColor goes into slot 2. PropertyName is the CLR member name, while
            // JsonPropertyName is the exact key used in JSON; here they differ only in the case of
            // the first letter. Matching on read is case-sensitive unless the options enable
            // PropertyNameCaseInsensitive, so by default a key spelled "TextColor" would not bind
            // to this property.
            var info2 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // AttributeProviderFactory is a lambda run only when something asks for the
                // property's attributes. It looks up the CLR property by name, return type
                // ThemeColorValue and an empty index-parameter list, with public and non-public
                // instance binding flags. Because name and return type are matched together,
                // renaming the property or changing its type without updating this lookup makes
                // GetProperty return null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).TextColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).TextColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TextColor",
                JsonPropertyName = "textColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("TextColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 2 is written once here and never touched again. A key in the input JSON that
            // matches none of the seventy JsonPropertyName values is skipped under the default
            // unmapped-member handling rather than raising an error, unless the options choose
            // otherwise.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info2);
            // AccentColor goes into slot 3. It is the fourth of six consecutive ThemeColorValue
            // entries at the head of the array, slots 0 to 5. All of them share the same null
            // converter and resolve ThemeColorValue handling through the options.
            var info3 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // HasJsonInclude false matches IsPublic true: a public property is serialized
                // without the attribute. IsExtensionData false means this is an ordinary named
                // key. It is not a catch-all that would collect unmatched JSON members.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).AccentColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).AccentColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccentColor",
                JsonPropertyName = "accentColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("AccentColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // After this call, slot 3 holds the AccentColor descriptor. When the serializer reads
            // input, the Setter for a slot runs only if its key appears in the JSON. An object
            // that omits accentColor keeps whatever AccentColor value the constructor or
            // initializer left.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info3);
            // LabelColor goes into slot 4, typed ThemeColorValue like its neighbours. A JSON null
            // for this key reaches the Setter only if the converter resolved for ThemeColorValue
            // accepts null. The null handling is therefore a property of that type's converter,
            // not of this block.
            var info4 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // NumberHandling null leaves number handling to the options. For a ThemeColorValue
                // property the setting matters only if that type's converter consults it. On the
                // double and int properties further down, it decides whether quoted numbers such
                // as "12" are accepted.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).LabelColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).LabelColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LabelColor",
                JsonPropertyName = "labelColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("LabelColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 4 is now filled. Every CreatePropertyInfo call receives the same options
            // instance, so all seventy descriptors share one configuration for naming policy,
            // ignore conditions and number handling.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info4);
            // BorderColor goes into slot 5 and ends the opening run of color entries. The next
            // ThemeColorValue entries do not appear until the gradient colors at slots 33 and 34.
            // In total, seventeen of the seventy slots carry ThemeColorValue: 0 to 5, 33, 34, 37,
            // 38, 41, 42, 44, 45, 46, 58 and 60.
            var info5 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The flag set here is the same as in every other block. The only fields that vary
                // from one block to the next are the type argument, Converter, the Getter and
                // Setter targets, the two names and the return type in the attribute lookup.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderColor",
                JsonPropertyName = "borderColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BorderColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 5 completes the color run, and the next slot switches to a length value with a
            // custom converter.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info5);
            // FontSize goes into slot 6 and is typed Nullable<JsonComponentLength>.
            // typeof(JsonComponentLength?) in the attribute lookup is only legal when
            // JsonComponentLength is a value type, so the question mark here means Nullable<T>,
            // not a nullable reference annotation. The property can therefore be absent from the
            // object, be null, or hold a length value.
            var info6 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>
            {
                // Unlike the color blocks, this block sets Converter explicitly. A new
                // JsonComponentLengthConverter is built for the underlying JsonComponentLength and
                // passed with the options to GetConverterForNullableProperty. The Converter field
                // here has the type JsonConverter<JsonComponentLength?>, so the helper's result is
                // what handles the nullable property. The same construction repeats for the four
                // margin slots, 22 to 25, giving five converter instances for each call of this
                // method.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = GetConverterForNullableProperty<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength>(new global::SimOs.Core.Dashboard.Serialization.JsonComponentLengthConverter(), options),
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontSize,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontSize = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontSize",
                JsonPropertyName = "fontSize",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("FontSize", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 6 uses the explicit converter, so JSON for fontSize is read and written by
            // JsonComponentLengthConverter, through the nullable wrapper, rather than by any
            // converter the options might register for JsonComponentLength.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>(options, info6);
            // FontSizeMode goes into slot 7 as a plain string. Any JSON string is stored as-is,
            // with no list of allowed values in this metadata. JSON null sets the property to
            // null. A number or boolean token for this key makes deserialization fail with a
            // JsonException.
            var info7 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontSizeMode,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontSizeMode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontSizeMode",
                JsonPropertyName = "fontSizeMode",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("FontSizeMode", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 7 is the first of ten string slots: 7, 12, 13, 14, 15, 16, 36, 56, 62 and 67.
            // All of them use the built-in string handling, because their Converter is null.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);
            // FontWeight goes into slot 8 as Nullable<int>. For example, {"fontWeight": 700} calls
            // the Setter with 700, {"fontWeight": null} calls it with null, and {"fontWeight":
            // 700.5} fails with a JsonException, since the value is not an integer. A quoted "700"
            // is accepted only if the options allow reading numbers from strings.
            var info8 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontWeight,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontWeight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontWeight",
                JsonPropertyName = "fontWeight",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("FontWeight", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 8 is one of just two int? slots; the other is DecimalPlaces at slot 68. Values
            // outside the Int32 range, such as 3000000000, fail to deserialize rather than
            // wrapping around.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info8);
            // IsBold goes into slot 9 as Nullable<bool>, giving three states: true, false, or
            // null. Null also results when the key is absent and the constructor sets nothing.
            // Only the JSON tokens true, false and null are accepted; a quoted "true" makes
            // deserialization throw JsonException.
            var info9 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IsBold,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IsBold = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsBold",
                JsonPropertyName = "isBold",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("IsBold", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 9 is the first of six bool? slots: 9, 10, 11, 40, 66 and 69. They all share the
            // same built-in handling, because none of them sets a converter.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info9);
            // TabularNums goes into slot 10, another three-state flag. Writing an instance whose
            // TabularNums is null emits "tabularNums": null unless the options' ignore condition
            // drops null values.
            var info10 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).TabularNums,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).TabularNums = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TabularNums",
                JsonPropertyName = "tabularNums",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("TabularNums", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 10 sits between IsBold and IsLabel, so the three boolean flags at slots 9 to 11
            // are written together, in that order.
            properties[10] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info10);
            // IsLabel goes into slot 11. As with the other bool? entries, the Getter returns the
            // Nullable<bool> unchanged and the serializer writes true, false or null. Nothing here
            // turns null into false.
            var info11 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IsLabel,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IsLabel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsLabel",
                JsonPropertyName = "isLabel",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("IsLabel", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 11 ends the run of boolean flags; the font string properties follow.
            properties[11] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info11);
            // FontFamily goes into slot 12. An empty JSON string "" is stored as an empty string
            // and stays distinct from null. Code that reads FontFamily after deserialization may
            // therefore receive either form.
            var info12 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontFamily,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontFamily = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontFamily",
                JsonPropertyName = "fontFamily",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("FontFamily", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 12 holds the descriptor for fontFamily. Because nullable annotations are
            // disabled, the string type argument carries no compile-time promise about null; the
            // serializer will pass null to the Setter whenever the JSON value is null.
            properties[12] = JsonMetadataServices.CreatePropertyInfo<string>(options, info12);
            // FontRenderMode goes into slot 13 as a free-form string. No allowed values are
            // checked at this layer, so an unexpected string such as "xyz" deserializes
            // successfully and is left for later code to interpret.
            var info13 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontRenderMode,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).FontRenderMode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FontRenderMode",
                JsonPropertyName = "fontRenderMode",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("FontRenderMode", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 13 is filled with the same string handling as slot 12, with no converter,
            // ignore condition or number handling of its own.
            properties[13] = JsonMetadataServices.CreatePropertyInfo<string>(options, info13);
            // SvgFontId goes into slot 14, a string key. Like the other strings, it is copied
            // verbatim from JSON, including any surrounding whitespace. No trimming or case
            // folding happens during deserialization.
            var info14 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).SvgFontId,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).SvgFontId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SvgFontId",
                JsonPropertyName = "svgFontId",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("SvgFontId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 14 is complete. Escaping of characters inside these string values on output
            // follows the options' encoder, not anything set in this block.
            properties[14] = JsonMetadataServices.CreatePropertyInfo<string>(options, info14);
            // HorizontalAlignment goes into slot 15 as a string rather than an enum. A value such
            // as "center" is stored exactly as written, and one differing only in case is kept as
            // a different string.
            var info15 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).HorizontalAlignment,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).HorizontalAlignment = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HorizontalAlignment",
                JsonPropertyName = "horizontalAlignment",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("HorizontalAlignment", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 15 is filled; VerticalAlignment takes slot 16 next, so the two alignment keys
            // sit side by side in the output.
            properties[15] = JsonMetadataServices.CreatePropertyInfo<string>(options, info15);
            // VerticalAlignment goes into slot 16, again a plain string, with the same null and
            // token rules as HorizontalAlignment.
            var info16 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).VerticalAlignment,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).VerticalAlignment = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "VerticalAlignment",
                JsonPropertyName = "verticalAlignment",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("VerticalAlignment", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 16 is the last string before a long run of numeric spacing values.
            properties[16] = JsonMetadataServices.CreatePropertyInfo<string>(options, info16);
            // Padding goes into slot 17 as Nullable<double>. {"padding": 4} stores 4.0 and
            // {"padding": -2.5} stores -2.5, since this metadata applies no range check. Writing a
            // NaN or infinite Padding throws unless the options allow named floating-point
            // literals.
            var info17 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).Padding,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).Padding = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Padding",
                JsonPropertyName = "padding",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("Padding", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 17 is the first of twenty-six double? slots, the most common type in the array.
            // None of them sets a converter or its own number handling, so they all follow the
            // options' number rules.
            properties[17] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info17);
            // PaddingTop goes into slot 18. It is an independent value from Padding at slot 17;
            // the serializer stores each key separately. Any rule for how a general padding and a
            // per-side padding combine lives in whatever code later reads these values.
            var info18 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).PaddingTop,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).PaddingTop = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PaddingTop",
                JsonPropertyName = "paddingTop",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("PaddingTop", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 18 is filled. A JSON integer such as 8 is read into the double? without loss; a
            // very large literal such as 1e400 fails to parse as a finite double and raises
            // JsonException.
            properties[18] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info18);
            // PaddingBottom goes into slot 19, a nullable double read and written with the
            // options' default number handling.
            var info19 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).PaddingBottom,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).PaddingBottom = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PaddingBottom",
                JsonPropertyName = "paddingBottom",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("PaddingBottom", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 19 is filled; the left and right sides follow in slots 20 and 21.
            properties[19] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info19);
            // PaddingLeft goes into slot 20. An absent paddingLeft key leaves the property as
            // constructed, while an explicit null sets it to null; the two cases can differ if the
            // constructor assigns a value.
            var info20 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).PaddingLeft,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).PaddingLeft = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PaddingLeft",
                JsonPropertyName = "paddingLeft",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("PaddingLeft", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 20 is filled with the same double? handling as the other padding entries.
            properties[20] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info20);
            // PaddingRight goes into slot 21 and closes the padding group. Margins follow, and
            // unlike paddings they use the length type and its converter rather than double.
            var info21 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).PaddingRight,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).PaddingRight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PaddingRight",
                JsonPropertyName = "paddingRight",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("PaddingRight", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 21 completes the five padding slots, 17 to 21. The serializer writes them in
            // the order padding, paddingTop, paddingBottom, paddingLeft, paddingRight.
            properties[21] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info21);
            // MarginTop goes into slot 22, the second Nullable<JsonComponentLength> property after
            // FontSize.
            var info22 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>
            {
                // The converter set in this block is built the same way as FontSize's, through
                // GetConverterForNullableProperty with a new JsonComponentLengthConverter. Margin
                // JSON must therefore have a shape that converter reads, not just a bare double.
                // What that shape is depends on JsonComponentLengthConverter itself.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = GetConverterForNullableProperty<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength>(new global::SimOs.Core.Dashboard.Serialization.JsonComponentLengthConverter(), options),
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarginTop,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarginTop = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MarginTop",
                JsonPropertyName = "marginTop",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("MarginTop", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 22 is filled. Each margin block constructs its own converter instance, so the
            // four margin slots do not share converter objects with each other or with FontSize.
            properties[22] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>(options, info22);
            // MarginBottom goes into slot 23, configured exactly like MarginTop apart from its
            // names and accessors.
            var info23 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>
            {
                // The flags and explicit converter repeat those of slot 22. Changing how lengths
                // are read means changing JsonComponentLengthConverter, not these blocks, since
                // every length slot routes through it.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = GetConverterForNullableProperty<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength>(new global::SimOs.Core.Dashboard.Serialization.JsonComponentLengthConverter(), options),
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarginBottom,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarginBottom = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MarginBottom",
                JsonPropertyName = "marginBottom",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("MarginBottom", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 23 is filled with the descriptor for marginBottom.
            properties[23] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>(options, info23);
            // MarginLeft goes into slot 24, another length value read through the nullable wrapper
            // around JsonComponentLengthConverter.
            var info24 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>
            {
                // As in the other length blocks, Converter is set here rather than left null. That
                // stops the options from supplying a different converter for this property.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = GetConverterForNullableProperty<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength>(new global::SimOs.Core.Dashboard.Serialization.JsonComponentLengthConverter(), options),
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarginLeft,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarginLeft = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MarginLeft",
                JsonPropertyName = "marginLeft",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("MarginLeft", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 24 is filled; slot 25 finishes the margin group.
            properties[24] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>(options, info24);
            // MarginRight goes into slot 25, the last of the five JsonComponentLength? slots: 6,
            // 22, 23, 24 and 25.
            var info25 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>
            {
                // The attribute lookup in this block asks for return type JsonComponentLength?.
                // Changing the property to a non-nullable JsonComponentLength would also require
                // updating the type argument, the converter helper and this lookup together.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = GetConverterForNullableProperty<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength>(new global::SimOs.Core.Dashboard.Serialization.JsonComponentLengthConverter(), options),
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarginRight,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarginRight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MarginRight",
                JsonPropertyName = "marginRight",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("MarginRight", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 25 completes the margins. From here on, no slot sets an explicit converter, so
            // every remaining property relies on the options to pick one.
            properties[25] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonComponentLength?>(options, info25);
            // BorderThickness goes into slot 26 as Nullable<double>, read as a raw number.
            // {"borderThickness": 1} stores 1.0; a JSON string such as "1px" raises JsonException,
            // since it is neither a number nor, without quoted-number handling, readable as one.
            var info26 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderThickness,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderThickness = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderThickness",
                JsonPropertyName = "borderThickness",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BorderThickness", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 26 is filled; the corner radius group of five doubles follows in slots 27 to
            // 31.
            properties[26] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info26);
            // CornerRadius goes into slot 27 as a single nullable double, separate from the four
            // per-corner values in slots 28 to 31. How they combine is decided wherever the style
            // is applied, not here.
            var info27 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadius,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadius = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CornerRadius",
                JsonPropertyName = "cornerRadius",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("CornerRadius", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 27 is filled with default double? handling.
            properties[27] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info27);
            // CornerRadiusTopLeft goes into slot 28. Each corner is an independent key, so input
            // may set any subset of the four corners and leave the rest absent.
            var info28 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadiusTopLeft,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadiusTopLeft = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CornerRadiusTopLeft",
                JsonPropertyName = "cornerRadiusTopLeft",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("CornerRadiusTopLeft", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 28 is filled; the top-right corner follows.
            properties[28] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info28);
            // CornerRadiusTopRight goes into slot 29, with the same nullable double rules as the
            // other corners.
            var info29 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadiusTopRight,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadiusTopRight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CornerRadiusTopRight",
                JsonPropertyName = "cornerRadiusTopRight",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("CornerRadiusTopRight", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 29 is filled.
            properties[29] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info29);
            // CornerRadiusBottomLeft goes into slot 30.
            var info30 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadiusBottomLeft,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadiusBottomLeft = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CornerRadiusBottomLeft",
                JsonPropertyName = "cornerRadiusBottomLeft",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("CornerRadiusBottomLeft", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 30 is filled; slot 31 closes the corner group.
            properties[30] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info30);
            // CornerRadiusBottomRight goes into slot 31, the last of the five corner radius slots,
            // 27 to 31.
            var info31 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadiusBottomRight,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CornerRadiusBottomRight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CornerRadiusBottomRight",
                JsonPropertyName = "cornerRadiusBottomRight",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("CornerRadiusBottomRight", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 31 is filled. Written output lists the corners in the order topLeft, topRight,
            // bottomLeft, bottomRight after cornerRadius.
            properties[31] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info31);
            // Opacity goes into slot 32 as Nullable<double>, with no clamping at this layer.
            // {"opacity": 1.5} stores 1.5 and {"opacity": -1} stores -1, exactly as read.
            var info32 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).Opacity,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).Opacity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Opacity",
                JsonPropertyName = "opacity",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("Opacity", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 32 is filled; the background gradient entries come next and bring
            // ThemeColorValue back.
            properties[32] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info32);
            // BackgroundGradientStart goes into slot 33, the first ThemeColorValue since slot 5.
            var info33 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The converter is left null again, so the gradient colors are handled by the same
                // options-resolved ThemeColorValue metadata as BackgroundColor and the other color
                // slots.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundGradientStart,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundGradientStart = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BackgroundGradientStart",
                JsonPropertyName = "backgroundGradientStart",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BackgroundGradientStart", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 33 is filled with the descriptor for backgroundGradientStart.
            properties[33] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info33);
            // BackgroundGradientEnd goes into slot 34. Start and end are independent keys; nothing
            // in this metadata requires both to be present together.
            var info34 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The flags repeat those of slot 33, and only the accessor and name fields change.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundGradientEnd,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundGradientEnd = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BackgroundGradientEnd",
                JsonPropertyName = "backgroundGradientEnd",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BackgroundGradientEnd", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 34 is filled; the gradient angle follows as a number.
            properties[34] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info34);
            // BackgroundGradientAngle goes into slot 35 as Nullable<double>. The value is stored
            // exactly as read, for example 90 becomes 90.0, with no normalisation into any range.
            var info35 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundGradientAngle,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundGradientAngle = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BackgroundGradientAngle",
                JsonPropertyName = "backgroundGradientAngle",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BackgroundGradientAngle", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 35 is filled, ending the three background gradient slots, 33 to 35.
            properties[35] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info35);
            // BackgroundImageKey goes into slot 36 as a string, copied verbatim from JSON. An
            // absent key and an explicit null both leave a null here unless the constructor
            // assigns something.
            var info36 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundImageKey,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BackgroundImageKey = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BackgroundImageKey",
                JsonPropertyName = "backgroundImageKey",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BackgroundImageKey", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 36 is filled; the border gradient group, built like the background gradient
            // group, follows in slots 37 to 39.
            properties[36] = JsonMetadataServices.CreatePropertyInfo<string>(options, info36);
            // BorderGradientStart goes into slot 37 as a ThemeColorValue.
            var info37 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // This block has the same converter and flag settings as the background gradient
                // colors at slots 33 and 34.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderGradientStart,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderGradientStart = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderGradientStart",
                JsonPropertyName = "borderGradientStart",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BorderGradientStart", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 37 is filled.
            properties[37] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info37);
            // BorderGradientEnd goes into slot 38 as a ThemeColorValue.
            var info38 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // As with every ThemeColorValue slot, the attribute lookup matches on the return
                // type ThemeColorValue together with the name.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderGradientEnd,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderGradientEnd = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderGradientEnd",
                JsonPropertyName = "borderGradientEnd",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BorderGradientEnd", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 38 is filled; its angle follows.
            properties[38] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info38);
            // BorderGradientAngle goes into slot 39 as Nullable<double>, read and written like
            // BackgroundGradientAngle.
            var info39 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderGradientAngle,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BorderGradientAngle = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BorderGradientAngle",
                JsonPropertyName = "borderGradientAngle",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BorderGradientAngle", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 39 completes the border gradient group.
            properties[39] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info39);
            // ShowHeaderBar goes into slot 40 as Nullable<bool>, so a style can leave the choice
            // unset (null) rather than forcing true or false.
            var info40 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ShowHeaderBar,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ShowHeaderBar = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShowHeaderBar",
                JsonPropertyName = "showHeaderBar",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("ShowHeaderBar", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 40 is filled; the header colors and height follow in slots 41 to 43.
            properties[40] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info40);
            // HeaderBackgroundColor goes into slot 41 as a ThemeColorValue.
            var info41 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The null converter again defers to the options for ThemeColorValue, consistent
                // with every other color slot in the array.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).HeaderBackgroundColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).HeaderBackgroundColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HeaderBackgroundColor",
                JsonPropertyName = "headerBackgroundColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("HeaderBackgroundColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 41 is filled.
            properties[41] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info41);
            // HeaderForegroundColor goes into slot 42 as a ThemeColorValue.
            var info42 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The flags repeat those of slot 41.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).HeaderForegroundColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).HeaderForegroundColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HeaderForegroundColor",
                JsonPropertyName = "headerForegroundColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("HeaderForegroundColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 42 is filled.
            properties[42] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info42);
            // HeaderHeight goes into slot 43 as Nullable<double>, stored exactly as read.
            var info43 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).HeaderHeight,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).HeaderHeight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HeaderHeight",
                JsonPropertyName = "headerHeight",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("HeaderHeight", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 43 completes the header group; the bar and marker settings follow in slots 44
            // to 49.
            properties[43] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info43);
            // BarFillColor goes into slot 44 as a ThemeColorValue.
            var info44 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The settings match those of the other color slots; only the accessors and names
                // differ.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BarFillColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BarFillColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BarFillColor",
                JsonPropertyName = "barFillColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BarFillColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 44 is filled.
            properties[44] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info44);
            // BarBackgroundColor goes into slot 45 as a ThemeColorValue.
            var info45 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The flags repeat those of slot 44.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BarBackgroundColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BarBackgroundColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BarBackgroundColor",
                JsonPropertyName = "barBackgroundColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BarBackgroundColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 45 is filled.
            properties[45] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info45);
            // MarkerColor goes into slot 46, the last of three consecutive ThemeColorValue slots,
            // 44 to 46.
            var info46 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The flags repeat those of the other color slots.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarkerColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarkerColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MarkerColor",
                JsonPropertyName = "markerColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("MarkerColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 46 is filled; bar and marker sizes follow as doubles.
            properties[46] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info46);
            // BarHeight goes into slot 47 as Nullable<double>. It is the first of eight
            // consecutive double? slots, 47 to 54.
            var info47 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BarHeight,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BarHeight = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BarHeight",
                JsonPropertyName = "barHeight",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BarHeight", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 47 is filled.
            properties[47] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info47);
            // BarCornerRadius goes into slot 48. It is a separate key from CornerRadius at slot
            // 27, so setting one in JSON does not touch the other.
            var info48 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BarCornerRadius,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BarCornerRadius = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BarCornerRadius",
                JsonPropertyName = "barCornerRadius",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BarCornerRadius", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 48 is filled.
            properties[48] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info48);
            // MarkerThickness goes into slot 49 as Nullable<double>.
            var info49 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarkerThickness,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).MarkerThickness = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MarkerThickness",
                JsonPropertyName = "markerThickness",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("MarkerThickness", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 49 is filled.
            properties[49] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info49);
            // TraceStrokeWidth goes into slot 50 as Nullable<double>. A negative value such as -1
            // deserializes without error, since this metadata does no validation.
            var info50 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).TraceStrokeWidth,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).TraceStrokeWidth = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TraceStrokeWidth",
                JsonPropertyName = "traceStrokeWidth",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("TraceStrokeWidth", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 50 is filled; the three gauge values follow in slots 51 to 53.
            properties[50] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info50);
            // GaugeStartAngle goes into slot 51 as Nullable<double>, stored as read with no
            // wrapping or range check.
            var info51 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).GaugeStartAngle,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).GaugeStartAngle = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GaugeStartAngle",
                JsonPropertyName = "gaugeStartAngle",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("GaugeStartAngle", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 51 is filled.
            properties[51] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info51);
            // GaugeSweepAngle goes into slot 52, independent of the start angle; either may be
            // present without the other.
            var info52 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).GaugeSweepAngle,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).GaugeSweepAngle = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GaugeSweepAngle",
                JsonPropertyName = "gaugeSweepAngle",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("GaugeSweepAngle", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 52 is filled.
            properties[52] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info52);
            // GaugeThickness goes into slot 53 as Nullable<double>.
            var info53 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).GaugeThickness,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).GaugeThickness = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GaugeThickness",
                JsonPropertyName = "gaugeThickness",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("GaugeThickness", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 53 completes the gauge group.
            properties[53] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info53);
            // IconSize goes into slot 54 as Nullable<double>, the last of the run of eight doubles
            // starting at slot 47.
            var info54 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IconSize,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IconSize = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IconSize",
                JsonPropertyName = "iconSize",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("IconSize", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 54 is filled; the icon map follows as the first dictionary.
            properties[54] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info54);
            // IconMap goes into slot 55 as Dictionary<string, string>, serialized as a nested JSON
            // object. For example, {"iconMap": {"k1": "v1"}} yields a dictionary with one entry,
            // k1 mapped to v1.
            var info55 = new JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
            {
                // IsExtensionData false keeps this dictionary nested under its own iconMap key; it
                // does not collect unknown top-level keys. Entry values must be JSON strings or
                // null, and a number value makes deserialization throw JsonException.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IconMap,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IconMap = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IconMap",
                JsonPropertyName = "iconMap",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("IconMap", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.Dictionary<string, string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 55 is filled. Dictionary<string, string> is also registered on the context as a
            // serializable type, so its own metadata is available when this property is resolved.
            properties[55] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, string>>(options, info55);
            // IconPathOverride goes into slot 56 as a string, copied verbatim from JSON.
            var info56 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IconPathOverride,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).IconPathOverride = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IconPathOverride",
                JsonPropertyName = "iconPathOverride",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("IconPathOverride", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 56 is filled.
            properties[56] = JsonMetadataServices.CreatePropertyInfo<string>(options, info56);
            // SeparatorThickness goes into slot 57 as Nullable<double>.
            var info57 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).SeparatorThickness,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).SeparatorThickness = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SeparatorThickness",
                JsonPropertyName = "separatorThickness",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("SeparatorThickness", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 57 is filled; the button settings follow in slots 58 and 59.
            properties[57] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info57);
            // ButtonBorderColor goes into slot 58 as a ThemeColorValue.
            var info58 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The flags and null converter match those of the other color slots.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ButtonBorderColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ButtonBorderColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ButtonBorderColor",
                JsonPropertyName = "buttonBorderColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("ButtonBorderColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 58 is filled.
            properties[58] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info58);
            // ButtonCornerRadius goes into slot 59 as Nullable<double>, separate from both
            // CornerRadius and BarCornerRadius.
            var info59 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ButtonCornerRadius,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ButtonCornerRadius = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ButtonCornerRadius",
                JsonPropertyName = "buttonCornerRadius",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("ButtonCornerRadius", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 59 is filled; the slider settings follow in slots 60 and 61.
            properties[59] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info59);
            // SliderThumbColor goes into slot 60, the last ThemeColorValue slot in the array.
            var info60 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>
            {
                // The flags repeat those of the other color slots.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).SliderThumbColor,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).SliderThumbColor = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SliderThumbColor",
                JsonPropertyName = "sliderThumbColor",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("SliderThumbColor", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.ThemeColorValue), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 60 is filled.
            properties[60] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.ThemeColorValue>(options, info60);
            // SliderThumbSize goes into slot 61 as Nullable<double>.
            var info61 = new JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).SliderThumbSize,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).SliderThumbSize = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SliderThumbSize",
                JsonPropertyName = "sliderThumbSize",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("SliderThumbSize", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 61 is filled.
            properties[61] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info61);
            // BlendMode goes into slot 62 as a free-form string, with no check against a fixed set
            // of values during deserialization.
            var info62 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BlendMode,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).BlendMode = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BlendMode",
                JsonPropertyName = "blendMode",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("BlendMode", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 62 is filled; the two nested effect objects follow.
            properties[62] = JsonMetadataServices.CreatePropertyInfo<string>(options, info62);
            // Shadow goes into slot 63 typed JsonComponentShadow, a nested object. Its own
            // properties are read and written by the metadata the options resolve for
            // JsonComponentShadow, not by anything in this block.
            var info63 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonComponentShadow>
            {
                // Converter null means the nested shadow object is handled by its type's metadata.
                // Whether a JSON null is accepted, and how absent inner keys behave, follows that
                // type's handling.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).Shadow,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).Shadow = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Shadow",
                JsonPropertyName = "shadow",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("Shadow", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentShadow), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 63 is filled.
            properties[63] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonComponentShadow>(options, info63);
            // Glow goes into slot 64 typed JsonComponentGlow, another nested object, handled the
            // same way as Shadow.
            var info64 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonComponentGlow>
            {
                // The flags and null converter repeat those of the Shadow block.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).Glow,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).Glow = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Glow",
                JsonPropertyName = "glow",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("Glow", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentGlow), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 64 is filled; the second dictionary follows.
            properties[64] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonComponentGlow>(options, info64);
            // GearPaths goes into slot 65 as Dictionary<string, string>, nested under the
            // gearPaths key in the same way IconMap is nested under iconMap.
            var info65 = new JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, string>>
            {
                // Like IconMap, this dictionary is not extension data. Unknown top-level keys are
                // not gathered here, and only string or null entry values deserialize
                // successfully.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).GearPaths,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).GearPaths = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GearPaths",
                JsonPropertyName = "gearPaths",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("GearPaths", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.Dictionary<string, string>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 65 is filled; the last four slots carry label and value display settings.
            properties[65] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, string>>(options, info65);
            // ShowLabel goes into slot 66 as Nullable<bool>.
            var info66 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ShowLabel,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ShowLabel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShowLabel",
                JsonPropertyName = "showLabel",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("ShowLabel", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 66 is filled.
            properties[66] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info66);
            // CustomLabel goes into slot 67 as a string, the last of the ten string slots.
            var info67 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CustomLabel,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).CustomLabel = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CustomLabel",
                JsonPropertyName = "customLabel",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("CustomLabel", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 67 is filled.
            properties[67] = JsonMetadataServices.CreatePropertyInfo<string>(options, info67);
            // DecimalPlaces goes into slot 68 as Nullable<int>. {"decimalPlaces": 2} stores 2,
            // {"decimalPlaces": -1} stores -1 with no range check here, and {"decimalPlaces": 2.0}
            // is rejected, because the reader does not accept a fractional literal as an Int32.
            var info68 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).DecimalPlaces,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).DecimalPlaces = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DecimalPlaces",
                JsonPropertyName = "decimalPlaces",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("DecimalPlaces", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 68 is filled.
            properties[68] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info68);
            // ShowUnit goes into slot 69, the last index the array of length seventy can hold.
            var info69 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides),
                Converter = null,
                Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ShowUnit,
                Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides)obj).ShowUnit = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShowUnit",
                JsonPropertyName = "showUnit",
                AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonComponentStyleOverrides).GetProperty("ShowUnit", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 69 is the final write, so every index from 0 to 69 is now filled and the array
            // handed back contains no null entries. The serializer uses this array as the complete
            // property list for JsonComponentStyleOverrides.
            properties[69] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info69);
            return properties;
        }
    }
}
