using System.Text.Json.Serialization;

namespace SimOs.Services;

/// <summary>
/// Base class for typed helper command requests.
/// Eliminates stringly-typed dispatch on the client side and provides compile-time safety
/// for all command paths. Each concrete subclass defines the exact parameters needed.
/// </summary>
public abstract class HelperCommand
{
    /// <summary>Helper command name used in the JSON pipe protocol.</summary>
    public abstract string CommandName { get; }

    /// <summary>Converts this command into the wire request format.</summary>
    internal abstract HelperPipeRequest ToRequest();
}

/// <summary>
/// Installs a specific driver package for a device with the given hardware ID.
/// </summary>
public sealed class DriverUpdateCommand : HelperCommand
{
    /// <summary>
    /// The helper matches on this exact string, so renaming it breaks the protocol even though the
    /// C# still compiles.
    /// </summary>
    public override string CommandName => "driver-update";

    /// <summary>Hardware ID of the device to update (e.g. <c>USB\VID_1209&amp;PID_8BAC&amp;REV_1019</c>).</summary>
    public required string HardwareId { get; init; }

    /// <summary>Absolute path to the driver .inf file.</summary>
    public required string InfPath { get; init; }

    /// <summary>
    /// Both values are required on the command, so this request always carries a hardware ID and an
    /// INF path. The path is passed through as given and not checked here.
    /// </summary>
    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName,
        HardwareId = HardwareId,
        InfPath = InfPath
    };
}

/// <summary>
/// Runs a specified installer executable with optional SHA-256 verification.
/// If <see cref="ExpectedSha256"/> is provided, it is passed to the helper for verification.
/// </summary>
public sealed class RunInstallerCommand : HelperCommand
{
    public override string CommandName => "run-installer";

    /// <summary>Absolute path to the installer executable.</summary>
    public required string ExePath { get; init; }

    /// <summary>Expected SHA-256 hash to verify before execution. Optional.</summary>
    public string? ExpectedSha256 { get; init; }

    /// <summary>Optional arguments passed to the installer executable.</summary>
    public string? Args { get; init; }

    /// <summary>
    /// ExpectedSha256 and Args are passed through even when null. Whether a missing hash skips
    /// verification or is refused depends on the helper, not on this code.
    /// </summary>
    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName,
        ExePath = ExePath,
        ExpectedSha256 = ExpectedSha256,
        Args = Args
    };
}

/// <summary>
/// Reports which bootstrap components are installed and their current state.
/// </summary>
public sealed class StatusCommand : HelperCommand
{
    public override string CommandName => "status";

    /// <summary>Returns only a specific component's status. Omit to return all components.</summary>
    public string? Component { get; init; }

    /// <summary>
    /// A null Component is the way to ask for every component, so it must not be replaced with an
    /// empty string.
    /// </summary>
    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName,
        Component = Component
    };
}

/// <summary>
/// Restarts a USB device at the SetupAPI level only.
/// See <see cref="UsbResetPortCommand"/> for the case where a true USB reset is also needed.
/// </summary>
public sealed class UsbRestartDeviceCommand : HelperCommand
{
    public override string CommandName => "usb-restart-device";

    /// <summary>Device Instance ID returned by Windows PnP (e.g. <c>USB\VID_17EF&amp;PID_60E0\5&amp;ABC&amp;0&amp;1</c>).</summary>
    public required string DeviceInstanceId { get; init; }

    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName,
        DeviceInstanceId = DeviceInstanceId
    };
}

/// <summary>
/// Triggers a full USB port-level reset on the hub that owns the specified device.
/// This is a heavy recovery action reserved for cases where
/// <see cref="UsbRestartDeviceCommand"/> is insufficient.
/// </summary>
public sealed class UsbResetPortCommand : HelperCommand
{
    /// <summary>
    /// This sends the same payload shape as usb-restart-device, and only the command name tells the
    /// two apart. Keep the names distinct, because this one is the heavier recovery.
    /// </summary>
    public override string CommandName => "usb-reset-port";

    /// <summary>Device Instance ID of the device whose hub port should be reset.</summary>
    public required string DeviceInstanceId { get; init; }

    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName,
        DeviceInstanceId = DeviceInstanceId
    };
}

/// <summary>
/// Queries the current status of a Windows service.
/// </summary>
public sealed class ServiceQueryCommand : HelperCommand
{
    public override string CommandName => "service-query";

    /// <summary>Name of the service to query (e.g. <c>CorsairService</c>).</summary>
    public required string ServiceName { get; init; }

    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName,
        ServiceName = ServiceName
    };
}

/// <summary>
/// Suspends a Windows service.
/// </summary>
public sealed class ServiceSuspendCommand : HelperCommand
{
    /// <summary>
    /// Suspend and restore are sent as separate requests with no shared token. Pairing them is up
    /// to the caller, which passes the same ServiceName to each.
    /// </summary>
    public override string CommandName => "service-suspend";

    /// <summary>Name of the service to suspend (e.g. <c>CorsairService</c>).</summary>
    public required string ServiceName { get; init; }

    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName,
        ServiceName = ServiceName
    };
}

/// <summary>
/// Restores a previously suspended Windows service.
/// </summary>
public sealed class ServiceRestoreCommand : HelperCommand
{
    public override string CommandName => "service-restore";

    /// <summary>Name of the service to restore (e.g. <c>CorsairService</c>).</summary>
    public required string ServiceName { get; init; }

    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName,
        ServiceName = ServiceName
    };
}

/// <summary>
/// Runs post-diagnostic service recovery for services that were suspended.
/// </summary>
public sealed class ServiceRecoverCommand : HelperCommand
{
    public override string CommandName => "service-recover";

    /// <summary>
    /// This command carries no parameters. The helper decides which services to recover, so the
    /// client cannot narrow the set.
    /// </summary>
    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName
    };
}

/// <summary>
/// Runs all available diagnostic checks in a single admin call.
/// </summary>
public sealed class DiagnosticStatusAllCommand : HelperCommand
{
    public override string CommandName => "status-all";

    /// <summary>
    /// This request is only the command name, so every check runs in one elevated round trip
    /// instead of one prompt per check.
    /// </summary>
    internal override HelperPipeRequest ToRequest() => new()
    {
        Command = CommandName
    };
}

/// <summary>
/// Carries the outcome of a helper action.
/// </summary>
public record HelperResult(
    bool Success,
    bool RebootRequired = false,
    string? Message = null,
    int ErrorCode = 0)
{
    /// <summary>Convenience factory for an unambiguous success.</summary>
    public static HelperResult Succeeded(bool rebootRequired = false, string? message = null) =>
        new(Success: true, RebootRequired: rebootRequired, Message: message);

    /// <summary>Convenience factory for failure with an error code.</summary>
    public static HelperResult Failed(string message, int errorCode) =>
        new(Success: false, Message: message, ErrorCode: errorCode);
}

/// <summary>Signals that the user declined the administrator permission prompt.</summary>
public sealed class HelperElevationDeclinedException : Exception
{
    /// <summary>
    /// The parameterless form supplies a default user-facing message. The other overloads replace
    /// it entirely.
    /// </summary>
    public HelperElevationDeclinedException() : base("Administrator permission was denied by the user.")
    {
    }

    public HelperElevationDeclinedException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keep the inner exception so the underlying failure is still visible when the prompt result
    /// arrives as a wrapped error.
    /// </summary>
    public HelperElevationDeclinedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>Signals that the helper rejected the request after peer identity verification.</summary>
public sealed class HelperVerificationRefusedException : Exception
{
    /// <summary>
    /// Unlike the elevation exception, this one has no default message, so callers that show
    /// Message should use an overload that passes one in.
    /// </summary>
    public HelperVerificationRefusedException()
    {
    }

    public HelperVerificationRefusedException(string message) : base(message)
    {
    }

    /// <summary>
    /// This is raised after the helper has checked the peer's identity, so it signals a refusal and
    /// not a transport failure, and retrying the same request is pointless.
    /// </summary>
    public HelperVerificationRefusedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>Internal wire representation of helper pipe requests.</summary>
internal class HelperPipeRequest
{
    /// <summary>
    /// Every concrete command sets this to its CommandName, so the helper can dispatch on it. The
    /// string.Empty default only appears on a request built outside a HelperCommand subclass.
    /// </summary>
    [JsonPropertyName("command")]
    public string Command { get; set; } = string.Empty;

    /// <summary>
    /// Each command fills only its own fields and leaves the rest null, so one flat class carries
    /// every request shape. A new parameter needs a property here and an assignment in the matching
    /// ToRequest.
    /// </summary>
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
