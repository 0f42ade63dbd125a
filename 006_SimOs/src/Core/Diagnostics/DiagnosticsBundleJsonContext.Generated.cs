namespace SimOs.Core.Diagnostics
{
    using global::System.Text.Json.Serialization;
    using global::SimOs.Core.Diagnostics.Models;

    [JsonSerializable(typeof(SystemInfoReport))]
    [JsonSerializable(typeof(DriverConflictReport))]
    [JsonSerializable(typeof(ComponentStatusReport))]
    [JsonSerializable(typeof(WindowCaptureManifest))]
    [JsonSerializable(typeof(LiveDeviceReport))]
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    internal partial class DiagnosticsBundleJsonContext : JsonSerializerContext
    {
    }
}
