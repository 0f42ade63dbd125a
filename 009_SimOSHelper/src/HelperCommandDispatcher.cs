using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Devices.DeviceAndDriverInstallation;
using Windows.Win32.Foundation;
using SimOs.Helper.Security;
using SimOs.Shared.Security;

namespace SimOs.Helper;

/// <summary>
/// Runs one request. Every command passes its validators before it acts; a refusal answers
/// error 5, as the service allowlist does.
/// </summary>
internal static class HelperCommandDispatcher
{
    internal const int InvalidRequestErrorCode = 1;
    internal const int FailedErrorCode = 2;
    private const int RefusedErrorCode = 5;
    private const string BackupSuffix = ".ixtador-backup";

    public static PipeResponse Dispatch(PipeRequest request, ServiceSuspensionManager services) => request.Command switch
    {
        "driver-update" => UpdateDriver(request.HardwareId, request.InfPath),
        "run-installer" => RunInstaller(request.ExePath, request.ExpectedSha256, request.Args),
        "copy-file" => CopyFile(request.ExePath, request.Args),
        "quarantine-file" => QuarantineFile(request.Args),
        "usb-restart-device" => FromUsb(request.DeviceInstanceId, UsbDeviceOperations.RestartDevice),
        "usb-reset-port" => FromUsb(request.DeviceInstanceId, UsbDeviceOperations.ResetPort),
        "service-query" => FromService(services.Query(request.ServiceName ?? string.Empty)),
        "service-suspend" => FromService(services.Suspend(request.ServiceName ?? string.Empty)),
        "service-restore" => FromService(services.Restore(request.ServiceName ?? string.Empty)),
        "service-recover" => PipeResponse.Ok(message: services.RecoverAbandonedSuspensions().ToString(CultureInfo.InvariantCulture)),
        _ => PipeResponse.Error(InvalidRequestErrorCode, $"Unknown command: {HelperAuditLogger.Sanitize(request.Command)}")
    };

    private static PipeResponse Refused(string reason) => PipeResponse.Error(RefusedErrorCode, reason);

    private static unsafe PipeResponse UpdateDriver(string? hardwareId, string? infPath)
    {
        var (idValid, idError) = HardwareIdValidator.Validate(hardwareId ?? string.Empty);
        if (!idValid)
            return Refused(idError);
        var (infValid, infError) = PathValidator.ValidateInfPath(infPath ?? string.Empty);
        if (!infValid)
            return Refused(infError);

        BOOL reboot;
        DriverUpdateResult result;
        if (PInvoke.UpdateDriverForPlugAndPlayDevices(HWND.Null, hardwareId!, Path.GetFullPath(infPath!),
                UPDATEDRIVERFORPLUGANDPLAYDEVICES_FLAGS.INSTALLFLAG_FORCE, &reboot))
        {
            result = new DriverUpdateResult(true, RebootRequired: reboot);
        }
        else
        {
            var code = Marshal.GetLastWin32Error();
            result = new DriverUpdateResult(false, code, new Win32Exception(code).Message);
        }
        return result.Success
            ? PipeResponse.Ok(result.RebootRequired, result.ToCliString())
            : PipeResponse.Error(result.ErrorCode, result.ToCliString());
    }

    private static PipeResponse RunInstaller(string? exePath, string? expectedSha256, string? args)
    {
        var (pathValid, pathError) = PathValidator.ValidateInstallerPath(exePath ?? string.Empty);
        if (!pathValid)
            return Refused(pathError);
        var (argsValid, argsError) = InstallerVerifier.ValidateArgs(args);
        if (!argsValid)
            return Refused(argsError);
        var (hashValid, hashError) = InstallerVerifier.VerifyHash(exePath!, expectedSha256 ?? string.Empty);
        if (!hashValid)
            return Refused(hashError);
        var authenticity = InstallerVerifier.VerifyInstallerAuthenticity(exePath!);
        if (!authenticity.Allowed)
            return Refused(authenticity.Reason);

        var (staged, stageError, stagedPath) = InstallerVerifier.StageVerifiedInstaller(exePath!, authenticity.VerifiedSha256!);
        if (!staged)
            return Refused(stageError);
        try
        {
            HelperAuditLogger.LogVerifiedFile("run-installer", authenticity.SignerSubject, authenticity.VerifiedSha256!);
            using var process = Process.Start(new ProcessStartInfo(stagedPath!, args ?? string.Empty) { UseShellExecute = false })!;
            process.WaitForExit();
            return process.ExitCode == 0
                ? PipeResponse.Ok()
                : PipeResponse.Error(process.ExitCode, $"Installer exited with code {process.ExitCode}");
        }
        finally
        {
            InstallerVerifier.CleanupStaged(stagedPath);
        }
    }

    /// <summary>
    /// A copy source must be a signed plugin from the plugin manifest, and the target keeps its
    /// file name.
    /// </summary>
    internal static CopyFileValidation ValidateCopyFile(string? sourcePath, string? targetPath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || string.IsNullOrWhiteSpace(targetPath) ||
            !Path.IsPathFullyQualified(sourcePath) || !Path.IsPathFullyQualified(targetPath))
            return (false, "Source and target must be absolute paths");
        if (!string.Equals(Path.GetFileName(sourcePath), Path.GetFileName(targetPath), StringComparison.OrdinalIgnoreCase))
            return (false, "Target file name must match the source file name");

        var authenticity = InstallerVerifier.VerifyPluginAuthenticity(sourcePath, AuthenticodeSignatureVerifier.VerifyFile);
        return authenticity.Allowed
            ? CopyFileValidation.VerifiedSource(authenticity.VerifiedSha256!, authenticity.SignerSubject!)
            : (false, authenticity.Reason);
    }

    private static PipeResponse CopyFile(string? sourcePath, string? targetPath)
    {
        var validation = ValidateCopyFile(sourcePath, targetPath);
        if (!validation.IsValid)
            return Refused(validation.Error);

        // The staged copy is the one whose hash was checked, so a source swapped after the
        // check is never copied.
        var (staged, stageError, stagedPath) = InstallerVerifier.StageVerifiedFile(
            sourcePath!, validation.VerifiedSha256!, Path.GetExtension(targetPath!));
        if (!staged)
            return Refused(stageError);
        try
        {
            File.Copy(stagedPath!, targetPath!, overwrite: true);
        }
        finally
        {
            InstallerVerifier.CleanupStaged(stagedPath);
        }
        HelperAuditLogger.LogVerifiedFile("copy-file", validation.SignerSubject, validation.VerifiedSha256!);
        return PipeResponse.Ok();
    }

    /// <summary>
    /// Moves a plugin DLL aside to "&lt;path&gt;.ixtador-backup", where the user can restore it.
    /// </summary>
    private static PipeResponse QuarantineFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            !string.Equals(Path.GetExtension(path), ".dll", StringComparison.OrdinalIgnoreCase))
            return Refused("Only an absolute path to a plugin DLL can be quarantined");
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            return Refused("File does not exist or is a reparse point");

        File.Move(path, path + BackupSuffix, overwrite: true);
        return PipeResponse.Ok();
    }

    private static PipeResponse FromUsb(string? deviceInstanceId, Func<string, UsbOperationResult> operation)
    {
        // An empty id would locate the root device node.
        if (string.IsNullOrWhiteSpace(deviceInstanceId))
            return Refused("deviceInstanceId is null or empty");
        var result = operation(deviceInstanceId);
        return result.Success ? PipeResponse.Ok() : PipeResponse.Error(result.ErrorCode, result.ErrorMessage ?? "USB operation failed");
    }

    private static PipeResponse FromService(ServiceSuspensionOutcome outcome)
        => outcome.Success ? PipeResponse.Ok(message: outcome.Message) : PipeResponse.Error(outcome.ErrorCode, outcome.Message);
}
