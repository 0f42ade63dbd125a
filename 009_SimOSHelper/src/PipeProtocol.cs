/*
 * Defines the JSON shapes exchanged over the pipe: a request naming a command plus optional
 * driver, executable, hash and service fields, and a response whose Type defaults to "result". The
 * Ok and Error factories build result responses, each filling only the fields that fit success or
 * failure and leaving the others null.
 */
using System.Text.Json.Serialization;

namespace SimOs.Helper;

/// <summary>
/// JSON request from the pipe client for driver commands.
/// </summary>
internal class PipeRequest
{
    /// <summary>
    /// Command defaults to an empty string, so a request whose JSON omits "command" has "" here
    /// rather than null.
    /// </summary>
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    [JsonPropertyName("hardwareId")]
    public string? HardwareId { get; set; }

    [JsonPropertyName("infPath")]
    public string? InfPath { get; set; }

    [JsonPropertyName("exePath")]
    public string? ExePath { get; set; }

    [JsonPropertyName("expectedSha256")]
    public string? ExpectedSha256 { get; set; }

    [JsonPropertyName("args")]
    public string? Args { get; set; }

    [JsonPropertyName("component")]
    public string? Component { get; set; }

    [JsonPropertyName("deviceInstanceId")]
    public string? DeviceInstanceId { get; set; }

    [JsonPropertyName("serviceName")]
    public string? ServiceName { get; set; }
}

/// <summary>
/// JSON response to the pipe client.
/// </summary>
internal class PipeResponse
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "result";

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    /// <summary>
    /// Neither factory sets Percent, so it stays null in the result responses they build.
    /// </summary>
    [JsonPropertyName("percent")]
    public int? Percent { get; set; }

    [JsonPropertyName("errorCode")]
    public int? ErrorCode { get; set; }

    [JsonPropertyName("rebootRequired")]
    public bool? RebootRequired { get; set; }

    /// <summary>
    /// Ok always sets RebootRequired, false when not given, while ErrorCode stays null.
    /// </summary>
    public static PipeResponse Ok(bool rebootRequired = false, string? message = null)
    {
        return new PipeResponse
        {
            Type = "result",
            Status = "ok",
            RebootRequired = rebootRequired,
            Message = message
        };
    }

    /// <summary>
    /// Error sets ErrorCode and Message but leaves RebootRequired null, unlike Ok.
    /// </summary>
    public static PipeResponse Error(int errorCode, string message)
    {
        return new PipeResponse
        {
            Type = "result",
            Status = "error",
            ErrorCode = errorCode,
            Message = message
        };
    }
}
