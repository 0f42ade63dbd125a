using System.Text.Json.Serialization;

namespace SimOs.Services;

// Source-generated JSON context for helper IPC payloads (trimmer-safe).
[JsonSerializable(typeof(HelperPipeRequest))]
[JsonSerializable(typeof(HelperPipeResponse))]
internal partial class HelperClientJsonContext : JsonSerializerContext;
