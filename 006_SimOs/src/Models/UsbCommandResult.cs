namespace SimOs.Models;

/// <summary>
/// The outcome of one USB write or read: whether it succeeded, the bytes that came back and, on
/// failure, why.
/// </summary>
public sealed class UsbCommandResult
{
    public UsbCommandResult(bool success, byte[]? data = null, int errorCode = 0, string? error = null, bool timedOut = false)
    {
        Success = success;
        Data = data;
        ErrorCode = errorCode;
        Message = error;
        TimedOut = timedOut;
    }

    public bool Success { get; }

    public bool IsSuccess => Success;

    public byte[]? Data { get; }

    public int ErrorCode { get; }

    /// <summary>Why the command failed; null on success.</summary>
    public string? Message { get; }

    /// <summary>No reply arrived within the read window; not a device fault.</summary>
    public bool TimedOut { get; }

    public static UsbCommandResult Ok(byte[]? data) => new(true, data);

    public static UsbCommandResult EmptySuccess() => new(true, []);

    public static UsbCommandResult Fail(string? message) => new(false, error: message);

    public static UsbCommandResult Timeout() => new(false, error: "Timed out.", timedOut: true);

    public static UsbCommandResult DeviceUnavailable() => new(false, error: "Device Unavailable.");
}
