using System.Text.Json.Serialization;

namespace SimOs.Services;

/// <summary>Wire form of the helper's reply to one request line.</summary>
internal sealed class HelperPipeResponse
{
    /// <summary>"ok" or "error".</summary>
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("errorCode")]
    public int? ErrorCode { get; set; }

    [JsonPropertyName("rebootRequired")]
    public bool? RebootRequired { get; set; }
}
