using System.Text.Json.Serialization;
using SimOs.Core.Diagnostics.Models;
using SimOs.Shared.Devices;

namespace SimOs.Core.Diagnostics
{
    [JsonSerializable(typeof(SystemInfoReport))]
    [JsonSerializable(typeof(DriverConflictReport))]
    [JsonSerializable(typeof(ComponentStatusReport))]
    [JsonSerializable(typeof(WindowCaptureManifest))]
    [JsonSerializable(typeof(LiveDeviceReport))]
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    internal partial class DiagnosticsBundleJsonContext : JsonSerializerContext
    {
    }
}
