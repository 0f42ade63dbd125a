using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Shared.Devices;
using SimOs.Core.Diagnostics.Models;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Source-generated JSON serialization context for diagnostics types.
/// Using source generation eliminates reflection warnings and improves performance.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(SystemInfoReport))]
[JsonSerializable(typeof(DriverConflictReport))]
[JsonSerializable(typeof(ComponentStatusReport))]
[JsonSerializable(typeof(WindowCaptureManifest))]
[JsonSerializable(typeof(LiveDeviceReport))]
internal partial class DiagnosticsBundleJsonContext : JsonSerializerContext
{
}
