/*
 * Defines a suspension result, a JSON journal that records a helper process id plus each service's
 * name and prior state, and a source-generated serializer context for that journal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Helper;

namespace SimOs.Helper;

internal readonly record struct ServiceSuspensionOutcome(bool Success, int ErrorCode, string Message);

internal sealed class ServiceSuspensionJournal
{
    [JsonPropertyName("helperProcessId")]
    public int HelperProcessId { get; set; }
    [JsonPropertyName("entries")]
    public List<ServiceSuspensionEntry> Entries { get; set; } = new();
}

internal sealed class ServiceSuspensionEntry
{
    [JsonPropertyName("service")]
    public string Service { get; set; } = string.Empty;
    [JsonPropertyName("priorState")]
    public string PriorState { get; set; } = string.Empty;
}

[JsonSerializable(typeof(ServiceSuspensionJournal))]
internal partial class ServiceSuspensionJsonContext : JsonSerializerContext;
