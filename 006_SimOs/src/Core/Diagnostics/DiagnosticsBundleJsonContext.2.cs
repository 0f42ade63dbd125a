using SimOs.Core.Devices.Adapters;
using SimOs.Core.Diagnostics.Models;
using SimOs.Shared.Devices;
using System.Text.Json.Serialization;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Source-generated serialization metadata for the diagnostics bundle's JSON shapes.
/// Types reachable from the listed reports are generated along with them.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(SystemInfoReport))]
[JsonSerializable(typeof(ComponentStatusReport))]
[JsonSerializable(typeof(DriverConflictReport))]
    [JsonSerializable(typeof(LiveDeviceReport))]
[JsonSerializable(typeof(WindowCaptureManifest))]
internal partial class DiagnosticsBundleJsonContext : JsonSerializerContext;
