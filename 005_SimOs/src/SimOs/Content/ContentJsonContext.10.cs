/*
 * Supplies System.Text.Json metadata for two dashboard types: a condition expression, which can
 * nest further expressions, and a colorway. Members are read and written through direct getter and
 * setter lambdas rather than by discovering them at run time. Each Create_ method first asks for
 * metadata tied to a runtime custom converter, and only when none comes back does it build object
 * metadata from a parameterless creator and a deferred property list. The condition expression
 * maps ten properties to camelCase JSON keys, two of which point back to the same type so that
 * expressions form trees. The colorway metadata is also exposed as a property that resolves
 * through Options and caches the result.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using SimOs.Core.Dashboard.Serialization;
using SimOs.Core.Conditions;
using SimOs.Content.Sharing;

namespace SimOs.Content;

internal sealed partial class ContentJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
	/// <summary>
	/// Builds the metadata used whenever a JsonConditionExpression is read or written through these
	/// options, including every nested occurrence inside Conditions or Inner.
	/// </summary>
	private JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression> Create_JsonConditionExpression(JsonSerializerOptions options)
	{
		// When this call hands back a type info, that instance is used as is, and the object
		// metadata below is skipped entirely; only OriginatingResolver is still set on it.
		if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression>(options, out JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression>? jsonTypeInfo))
		{
			// Deserialization creates the object with the public parameterless constructor and
			// then assigns properties one by one, so no constructor parameters are involved.
			// SerializeHandler is null, so writing goes through the property list rather than a
			// dedicated fast-path writer. The property list is wrapped in a lambda so it is built
			// only when the metadata is configured, which lets the self-referencing Conditions and
			// Inner entries resolve to this same type's metadata instead of recursing while it is
			// being created.
			JsonObjectInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression> objectInfo = new()
			{
				ObjectCreator = static () => new global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => JsonConditionExpressionPropInit(options),
				ConstructorParameterMetadataInitializer = null,
				ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
				SerializeHandler = null
			};

			// Combines the options with the object description; the result is not yet locked and
			// can still be adjusted, as the next line does.
			jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression>(options, objectInfo);
			// Leaving number handling at its default defers to the options, so a numeric threshold
			// sent as the string "5" is rejected unless the options allow reading numbers from
			// strings.
			jsonTypeInfo.NumberHandling = default;
		}

		// Set on both paths, so the metadata always records this context as its source, whichever
		// branch produced it.
		jsonTypeInfo.OriginatingResolver = this;
		return jsonTypeInfo;
	}
	/// <summary>
	/// Returns the property metadata for JsonConditionExpression; each array position fixes the
	/// order in which properties are written, so the output starts with "type" and ends with
	/// "inner".
	/// </summary>
	private static JsonPropertyInfo[] JsonConditionExpressionPropInit(JsonSerializerOptions options)
	{
		// The size must match the number of entries filled below; any slot left unset would hold
		// null in the returned array.
		JsonPropertyInfo[] properties = new JsonPropertyInfo[10];

		// Converter is null here and on every other entry, so each value's converter comes from
		// the options for its declared type. IgnoreCondition is also left at default, so whether
		// null values are written follows the options' DefaultIgnoreCondition.
		var info0 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Type,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Type = value!,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "Type",
			JsonPropertyName = "type",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("Type", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		// Serialized under the key "type"; for example, {"type":"x"} sets Type to "x". Whether
		// "Type" would also match depends on the options' case-insensitivity setting.
		properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
		// Marking Type non-nullable on both get and set means that, when the options respect
		// nullable annotations, writing a null Type or reading "type": null raises a
		// JsonException; with that option off these flags have no effect. The value! in the setter
		// only silences the compiler and does not check anything at run time.
		properties[0].IsGetNullable = false;
		properties[0].IsSetNullable = false;

		// Unlike Type, this string and the other strings below keep their default nullability
		// flags, so null is accepted for them in both directions.
		var info1 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Property,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Property = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "Property",
			JsonPropertyName = "property",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("Property", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

		// The operator is carried as plain text; no set of allowed values is enforced by this
		// metadata.
		var info2 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Operator,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Operator = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "Operator",
			JsonPropertyName = "operator",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("Operator", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

		// A nullable double, so a missing key or "numericThreshold": null both leave it null,
		// while 5 becomes 5.0.
		var info3 = new JsonPropertyInfoValues<double?>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).NumericThreshold,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).NumericThreshold = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "NumericThreshold",
			JsonPropertyName = "numericThreshold",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("NumericThreshold", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double?), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		properties[3] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info3);

		// A second nullable double serialized as "numericThresholdEnd"; it is independent of
		// NumericThreshold here, and nothing in this metadata requires the two to appear together.
		var info4 = new JsonPropertyInfoValues<double?>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).NumericThresholdEnd,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).NumericThresholdEnd = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "NumericThresholdEnd",
			JsonPropertyName = "numericThresholdEnd",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("NumericThresholdEnd", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double?), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		properties[4] = JsonMetadataServices.CreatePropertyInfo<double?>(options, info4);

		// The JSON form of this value, name or number, depends on whichever converter the options
		// give ThresholdNotation?, since none is set on this entry.
		var info5 = new JsonPropertyInfoValues<global::SimOs.Core.Conditions.ThresholdNotation?>
		{
			// The attribute lookup below searches for the property with the underlying
			// ThresholdNotation return type, because a reflected property type cannot be the
			// nullable annotation itself.
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).NumericThresholdNotation,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).NumericThresholdNotation = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "NumericThresholdNotation",
			JsonPropertyName = "numericThresholdNotation",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("NumericThresholdNotation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::SimOs.Core.Conditions.ThresholdNotation?), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		properties[5] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Conditions.ThresholdNotation?>(options, info5);

		// Text threshold serialized as "stringThreshold"; like the numeric thresholds it may be
		// null.
		var info6 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).StringThreshold,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).StringThreshold = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "StringThreshold",
			JsonPropertyName = "stringThreshold",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("StringThreshold", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);

		// Serialized as "logic"; stored as free text, with no restriction on its values at this
		// level.
		var info7 = new JsonPropertyInfoValues<string>
		{
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Logic,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Logic = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "Logic",
			JsonPropertyName = "logic",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("Logic", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		properties[7] = JsonMetadataServices.CreatePropertyInfo<string>(options, info7);

		// A list of child expressions; each element is read and written with this same
		// JsonConditionExpression metadata, so lists can nest to any depth the options' maximum
		// depth allows.
		var info8 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression>?>
		{
			// If "conditions" is absent the property keeps whatever value the constructor gave it;
			// an explicit null sets it to null.
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Conditions,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Conditions = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "Conditions",
			JsonPropertyName = "conditions",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("Conditions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression>), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		properties[8] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression>?>(options, info8);

		// A single child expression under "inner", which gives an expression one nested operand
		// besides the Conditions list.
		var info9 = new JsonPropertyInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression?>
		{
			// Because this entry and the list above refer back to the declaring type, a JSON
			// document such as {"type":"a","inner":{"type":"b"}} yields an outer object whose
			// Inner is a second instance with Type "b".
			IsProperty = true,
			IsPublic = true,
			IsVirtual = false,
			DeclaringType = typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression),
			Converter = null,
			Getter = static obj => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Inner,
			Setter = static (obj, value) => ((global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression)obj).Inner = value,
			IgnoreCondition = default,
			HasJsonInclude = false,
			IsExtensionData = false,
			NumberHandling = default,
			PropertyName = "Inner",
			JsonPropertyName = "inner",
			AttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression).GetProperty("Inner", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression), types: global::System.Type.EmptyTypes, modifiers: null),
		};

		// This is the tenth and last slot; after it, all entries from index 0 to index 9 are
		// filled.
		properties[9] = JsonMetadataServices.CreatePropertyInfo<global::SimOs.Core.Dashboard.Serialization.JsonConditionExpression?>(options, info9);

		// The array is returned to the library, which then uses it as the type's property list.
		return properties;
	}
	/// <summary>
	/// The first read asks Options for the metadata and stores it in the backing field; later reads
	/// return the stored instance. The cast assumes the options resolve this type to the typed
	/// JsonTypeInfo that this context's Create_ method produces.
	/// </summary>
	public JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway> JsonDashboardColorway => _JsonDashboardColorway ?? (_JsonDashboardColorway = (JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway>)Options.GetTypeInfo(typeof(global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway)));
	/// <summary>
	/// Follows the same steps as the condition expression method: it uses a converter-supplied type
	/// info if one exists, and otherwise builds object metadata with a deferred property list.
	/// </summary>
	private JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway> Create_JsonDashboardColorway(JsonSerializerOptions options)
	{
		// When a runtime custom converter supplies the metadata, the property list below is never
		// built for this type.
		if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway>(options, out JsonTypeInfo<global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway>? jsonTypeInfo))
		{
			// Created through the parameterless constructor with properties assigned afterwards;
			// its property list comes from JsonDashboardColorwayPropInit when the metadata is
			// configured.
			JsonObjectInfoValues<global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway> objectInfo = new()
			{
				ObjectCreator = static () => new global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway(),
				ObjectWithParameterizedConstructorCreator = null,
				PropertyMetadataInitializer = _ => JsonDashboardColorwayPropInit(options),
				ConstructorParameterMetadataInitializer = null,
				ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Type.EmptyTypes, modifiers: null),
				SerializeHandler = null
			};

			// Number handling is then left at default, so any numeric members follow the options'
			// setting.
			jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::SimOs.Core.Dashboard.Serialization.JsonDashboardColorway>(options, objectInfo);
			jsonTypeInfo.NumberHandling = default;
		}

		// Recorded on either path, so callers can tell that this context produced the colorway
		// metadata.
		jsonTypeInfo.OriginatingResolver = this;
		return jsonTypeInfo;
	}
}
