/*
 * Describes the IoHealthReport device snapshot to System.Text.Json and sets up the type info for
 * LedDiagnostics inside DiagnosticsBundleJsonContext. IoHealthReportPropInit supplies a getter and
 * a reflection hook for each property. Every property has a null Setter, so reading JSON back goes
 * through the constructor parameters listed by IoHealthReportCtorParamInit.
 * IoHealthReportSerializeHandler writes the same eleven values straight to a Utf8JsonWriter
 * without consulting that metadata, so all three IoHealthReport pieces must agree on member order,
 * names and types. The LedDiagnostics property caches a JsonTypeInfo from Options, and
 * Create_LedDiagnostics builds one from a given options instance.
 */
#pragma warning disable CS8765 // Nullability of parameter doesn't match overridden member
namespace SimOs.Core.Diagnostics
{
	using global::System;
	using global::System.Buffers;
	using global::System.CodeDom.Compiler;
	using global::System.Text.Json;
	using global::System.Text.Json.Serialization;
	using global::System.Text.Json.Serialization.Converters;
	using global::System.Text.Json.Serialization.Metadata;
	using global::SimOs.Core.Diagnostics.Models;

	internal partial class DiagnosticsBundleJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
	{
		#nullable disable annotations
		/// <summary>
		/// Builds the eleven JsonPropertyInfo entries for IoHealthReport in declaration order,
		/// passing one JsonPropertyInfoValues block per property to
		/// JsonMetadataServices.CreatePropertyInfo with the caller's options. Each static getter
		/// casts the boxed object to IoHealthReport before reading the member. Setter is always
		/// null, so no property can be assigned after construction. Converter, IgnoreCondition and
		/// NumberHandling are left empty, so the options decide those for every property.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] IoHealthReportPropInit(global::System.Text.Json.JsonSerializerOptions options)
		{
			// The array length must equal the number of blocks filled below. Adding a property
			// means raising this count and using the next index; otherwise an assignment falls out
			// of range or a slot stays null.
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[11];

			// RecoveryCount is a UInt16, so it holds 0 to 65535. JsonPropertyName is null, so the
			// emitted name comes from PropertyName as adjusted by the options.
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.UInt16> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.UInt16>()
			{
				// IsProperty and IsPublic record that this member is a public property rather than
				// a field.
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).RecoveryCount,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "RecoveryCount",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("RecoveryCount", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.UInt16), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			// The AttributeProviderFactory above finds the property by name, with an exact UInt16
			// return type and no index parameters. Renaming the property or changing its type
			// makes that lookup return null, and any attributes on it then go unseen.
			properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.UInt16>(options, info0);
			// LastRecoveryStatus, SecondsSinceRecovery and InterruptMask, which follow, are Byte
			// properties described the same way, so each serializes as a number from 0 to 255.
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).LastRecoveryStatus,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "LastRecoveryStatus",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("LastRecoveryStatus", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Byte>(options, info1);
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).SecondsSinceRecovery,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "SecondsSinceRecovery",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("SecondsSinceRecovery", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Byte>(options, info2);
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).InterruptMask,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "InterruptMask",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("InterruptMask", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Byte>(options, info3);
			// Ports is a read-only list of Byte, written as a JSON array rather than a single
			// number. The constructor parameter ports at position 4 is declared with this same
			// type, and the pairing of property and parameter relies on that.
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.Byte>> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.Byte>>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).Ports,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "Ports",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("Ports", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Byte>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.Byte>>(options, info4);
			// Marks the Ports getter as never returning null. Under options that respect nullable
			// annotations, a null Ports then fails serialization instead of writing JSON null. The
			// same flag is set for every list-typed property, but not for the value-typed ones,
			// which cannot be null.
			properties[4].IsGetNullable = false;
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.UInt16>> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.UInt16>>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).AdcChannels,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "AdcChannels",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("AdcChannels", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::System.UInt16>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			// AdcChannels holds UInt16 values, each 0 to 65535, and its getter is marked
			// non-nullable just as Ports is.
			properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.UInt16>>(options, info5);
			properties[5].IsGetNullable = false;
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte> info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).AdcActiveMask,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "AdcActiveMask",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("AdcActiveMask", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Byte>(options, info6);
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte> info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Byte>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).AdcScaleShift,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "AdcScaleShift",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("AdcScaleShift", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Byte), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Byte>(options, info7);
			// AnalogButtons and ClutchStops, below, are lists of AnalogButtonHealth and
			// ClutchStopHealth values, so each element is written as a nested value rather than as
			// a bare number.
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.AnalogButtonHealth>> info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.AnalogButtonHealth>>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).AnalogButtons,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "AnalogButtons",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("AnalogButtons", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.AnalogButtonHealth>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.AnalogButtonHealth>>(options, info8);
			// This getter is declared non-nullable, yet the matching constructor parameter
			// analogButtons accepts null and defaults to null. What the constructor does with a
			// null argument decides what this getter returns.
			properties[8].IsGetNullable = false;
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.ClutchStopHealth>> info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.ClutchStopHealth>>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).ClutchStops,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "ClutchStops",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("ClutchStops", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.ClutchStopHealth>), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.ClutchStopHealth>>(options, info9);
			properties[9].IsGetNullable = false;
			// HasInputDiagnostics is written out but has neither a setter nor a constructor
			// parameter in IoHealthReportCtorParamInit. A value for it in incoming JSON therefore
			// has nowhere to be assigned, and a read report carries whatever IoHealthReport itself
			// produces.
			global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean> info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>()
			{
				IsProperty = true,
				IsPublic = true,
				IsVirtual = false,
				DeclaringType = typeof(global::SimOs.Shared.Devices.IoHealthReport),
				Converter = null,
				Getter = static obj => ((global::SimOs.Shared.Devices.IoHealthReport)obj).HasInputDiagnostics,
				Setter = null,
				IgnoreCondition = null,
				HasJsonInclude = false,
				IsExtensionData = false,
				NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
				PropertyName = "HasInputDiagnostics",
				JsonPropertyName = null,
				AttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.IoHealthReport).GetProperty("HasInputDiagnostics", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), modifiers: null)
			};
			// Index 10 fills the last slot of the array sized to 11 above.
			properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info10);

			return properties;
		}

		/// <summary>
		/// Writes an IoHealthReport directly as a JSON object, in the same member order as the
		/// metadata, taking key names from the PropName_ fields. Integer members are widened to int
		/// before WriteNumber, which cannot overflow because UInt16 tops out at 65535 and Byte at
		/// 255; for example, a RecoveryCount of 300 is written as 300. Each list member is passed
		/// to a handler for its element type after its key is written.
		/// </summary>
		private void IoHealthReportSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SimOs.Shared.Devices.IoHealthReport value)
		{
			// A null report becomes the JSON literal null rather than an empty object, and nothing
			// else is written for it.
			if (value is null)
			{
				writer.WriteNullValue();
				return;
			}

			// This call and the WriteEndObject at the end must stay paired; a return between them
			// would leave the writer inside an unfinished object.
			writer.WriteStartObject();
			writer.WriteNumber(PropName_recoveryCount, (int)value.RecoveryCount);
			writer.WriteNumber(PropName_lastRecoveryStatus, (int)value.LastRecoveryStatus);
			writer.WriteNumber(PropName_secondsSinceRecovery, (int)value.SecondsSinceRecovery);
			writer.WriteNumber(PropName_interruptMask, (int)value.InterruptMask);
			// WritePropertyName writes only the key, so the list handler called next must write
			// exactly one JSON value to complete the pair.
			writer.WritePropertyName(PropName_ports);
			IReadOnlyListByteSerializeHandler(writer, value.Ports);
			writer.WritePropertyName(PropName_adcChannels);
			IReadOnlyListUInt16SerializeHandler(writer, value.AdcChannels);
			writer.WriteNumber(PropName_adcActiveMask, (int)value.AdcActiveMask);
			writer.WriteNumber(PropName_adcScaleShift, (int)value.AdcScaleShift);
			writer.WritePropertyName(PropName_analogButtons);
			IReadOnlyListAnalogButtonHealthSerializeHandler(writer, value.AnalogButtons);
			writer.WritePropertyName(PropName_clutchStops);
			IReadOnlyListClutchStopHealthSerializeHandler(writer, value.ClutchStops);
			// HasInputDiagnostics goes last, so it appears after both device lists in the output.
			writer.WriteBoolean(PropName_hasInputDiagnostics, value.HasInputDiagnostics);
			writer.WriteEndObject();
		}

		/// <summary>
		/// Lists the ten IoHealthReport constructor parameters by position, so the deserializer can
		/// gather JSON values into an argument array before calling the constructor. Positions 0 to
		/// 9 follow the order of the first ten entries in IoHealthReportPropInit, and each
		/// parameter is paired with a property by name. The first eight have HasDefaultValue and
		/// IsNullable false; only the last two declare a default.
		/// </summary>
		private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] IoHealthReportCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
		{
			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				// These are the constructor's parameter names, and each is matched to a property
				// name ignoring case. Renaming a parameter so that it no longer matches its
				// property breaks the pairing.
				Name = "recoveryCount",
				ParameterType = typeof(global::System.UInt16),
				Position = 0,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				Name = "lastRecoveryStatus",
				ParameterType = typeof(global::System.Byte),
				Position = 1,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				Name = "secondsSinceRecovery",
				ParameterType = typeof(global::System.Byte),
				Position = 2,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				Name = "interruptMask",
				ParameterType = typeof(global::System.Byte),
				Position = 3,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				Name = "ports",
				ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::System.Byte>),
				Position = 4,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				Name = "adcChannels",
				ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::System.UInt16>),
				Position = 5,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				Name = "adcActiveMask",
				ParameterType = typeof(global::System.Byte),
				Position = 6,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				Name = "adcScaleShift",
				ParameterType = typeof(global::System.Byte),
				Position = 7,
				HasDefaultValue = false,
				DefaultValue = null,
				IsNullable = false
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				// analogButtons declares a default of null and accepts null, so JSON lacking this
				// member still constructs the report, passing null here. clutchStops, below, is
				// described the same way.
				Name = "analogButtons",
				ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.AnalogButtonHealth>),
				Position = 8,
				HasDefaultValue = true,
				DefaultValue = null,
				IsNullable = true
			},

			new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
			{
				Name = "clutchStops",
				ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::SimOs.Shared.Devices.ClutchStopHealth>),
				Position = 9,
				HasDefaultValue = true,
				DefaultValue = null,
				IsNullable = true
			}
		};

		/// <summary>
		/// Exposes the LedDiagnostics type info for direct serializer calls. The first get asks
		/// Options.GetTypeInfo and stores the result in _LedDiagnostics, and later gets return the
		/// stored value.
		/// </summary>
		public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.LedDiagnostics> LedDiagnostics
		{
			// The ??= assignment takes no lock, so two threads arriving first may each fetch the
			// info, and whichever assignment lands last is kept. The cast and the null-forgiving
			// operator assume Options resolves this type to a JsonTypeInfo of LedDiagnostics.
			get => _LedDiagnostics ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.LedDiagnostics>)Options.GetTypeInfo(typeof(global::SimOs.Shared.Devices.LedDiagnostics))!;
		}

		/// <summary>
		/// Builds the JsonTypeInfo for LedDiagnostics from the given options. The two suppressions
		/// cover the GetConstructor reflection call in the attribute provider below.
		/// </summary>
		[global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "Metadata initialization for reflection types is not trimming-safe.")]
		[global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AOT", "IL3050:RequiresDynamicCode", Justification = "Metadata initialization for reflection types is not compatible with native AOT compilation of type system.")]
		private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.LedDiagnostics> Create_LedDiagnostics(global::System.Text.Json.JsonSerializerOptions options)
		{
			// When TryGetTypeInfoForRuntimeCustomConverter returns true, its jsonTypeInfo is used
			// as is and the object description below is skipped. Only on false is the info built
			// here.
			if (!TryGetTypeInfoForRuntimeCustomConverter<global::SimOs.Shared.Devices.LedDiagnostics>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SimOs.Shared.Devices.LedDiagnostics> jsonTypeInfo))
			{
				global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SimOs.Shared.Devices.LedDiagnostics> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SimOs.Shared.Devices.LedDiagnostics>()
				{
					// ObjectCreator is null, so construction goes through the three-UInt32
					// constructor. args[0] to args[2] are its arguments, and args[3] to args[5] go
					// to the nullable ScreenSwitchOns, DropsAfterScreenSwitchOn and
					// RefusedLedPackets in an object initializer. Each element is unboxed with an
					// exact cast, so the array must line up by position and type with
					// LedDiagnosticsCtorParamInit, or the cast throws InvalidCastException. A null
					// in slots 3 to 5 unboxes to a null value.
					ObjectCreator = null,
					ObjectWithParameterizedConstructorCreator = static args => new global::SimOs.Shared.Devices.LedDiagnostics((global::System.UInt32)args[0], (global::System.UInt32)args[1], (global::System.UInt32)args[2])
					{ ScreenSwitchOns = (global::System.Nullable<global::System.UInt32>)args[3], DropsAfterScreenSwitchOn = (global::System.Nullable<global::System.UInt32>)args[4], RefusedLedPackets = (global::System.Nullable<global::System.UInt32>)args[5] },
					PropertyMetadataInitializer = _ => LedDiagnosticsPropInit(options),
					ConstructorParameterMetadataInitializer = LedDiagnosticsCtorParamInit,
					ConstructorAttributeProviderFactory = static () => typeof(global::SimOs.Shared.Devices.LedDiagnostics).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::System.UInt32), typeof(global::System.UInt32), typeof(global::System.UInt32) }, null),
					SerializeHandler = LedDiagnosticsSerializeHandler
				};
				// CreateObjectInfo combines this description with the options. The
				// ConstructorAttributeProviderFactory above looks the constructor up by its exact
				// (UInt32, UInt32, UInt32) signature, so changing that signature makes it return
				// null.
				jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SimOs.Shared.Devices.LedDiagnostics>(options, objectInfo);
				// Clearing NumberHandling at the type level leaves number handling to the options
				// and to each property's own setting.
				jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
			}

			// This runs on both branches, so whether the info came from a runtime converter or was
			// built here, it records this context as the resolver that produced it.
			jsonTypeInfo.OriginatingResolver = this;
			return jsonTypeInfo;
		}
	}
}
#pragma warning restore CS8765 // Nullability of parameter doesn't match overridden member
