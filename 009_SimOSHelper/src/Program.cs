using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Windows.Win32;
using SimOs.Helper.Security;
using SimOs.Shared;
using SimOs.Shared.Security;

namespace SimOs.Helper;

/// <summary>
/// The elevated helper. The app starts it with "--pipe &lt;name&gt; --documents &lt;folder&gt;" from
/// the "helper" folder beside its own executable; the helper serves that pipe for one session,
/// verifies the connecting client, then answers one JSON request per line until the pipe closes.
/// </summary>
internal static class Program
{
    private const int StartFailedExitCode = 1;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(1);

    private static async Task<int> Main(string[] args)
    {
        var index = Array.IndexOf(args, "--pipe");
        var pipeName = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        if (string.IsNullOrWhiteSpace(pipeName))
            return StartFailedExitCode;

        HelperAuditLogger.LogSessionEvent("start", $"pipe={pipeName}");
        try
        {
            using var pipe = CreatePipe(pipeName);
            using (var timeout = new CancellationTokenSource(ConnectTimeout))
                await pipe.WaitForConnectionAsync(timeout.Token);

            var refusal = VerifyClient(pipe, out var clientPid, out var clientPath);
            if (refusal != null)
            {
                HelperAuditLogger.LogSessionEvent("peer-refused", refusal);
                return HelperExitCodes.ServerVerificationRefused;
            }

            var services = new ServiceSuspensionManager(
                new WindowsServiceControl(),
                DriverConstants.ServiceSuspensionJournalPath,
                message => HelperAuditLogger.LogSessionEvent("service", message),
                Environment.ProcessId);
            try
            {
                await ServeAsync(pipe, services, clientPid, clientPath);
            }
            finally
            {
                // The session is over: nothing this helper stopped stays stopped.
                services.RestoreAll();
            }
            HelperAuditLogger.LogSessionEvent("end");
            return 0;
        }
        catch (Exception ex)
        {
            HelperAuditLogger.LogSessionEvent("failed", ex.Message);
            return StartFailedExitCode;
        }
        finally
        {
            HelperAuditLogger.Dispose();
        }
    }

    private static NamedPipeServerStream CreatePipe(string pipeName)
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        // The app runs unelevated, so its user needs read and write; the peer check decides
        // whether the process that connects is the app.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>
    /// Returns null when the client is the signed app from the helper's install folder, else why
    /// it is refused.
    /// </summary>
    private static string? VerifyClient(NamedPipeServerStream pipe, out int clientPid, out string? clientPath)
    {
        clientPid = 0;
        clientPath = null;
        if (!OperatingSystem.IsWindows() || !PInvoke.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid))
            return "The client process could not be identified";

        clientPid = (int)pid;
        try
        {
            using var process = Process.GetProcessById(clientPid);
            clientPath = process.MainModule?.FileName;
        }
        catch (Exception ex)
        {
            return $"The client image could not be read: {ex.Message}";
        }

        // The install folder is the parent of the helper's folder; the app lies directly in it.
        var installDirectory = Path.GetDirectoryName(Path.GetDirectoryName(Environment.ProcessPath));
        if (clientPath == null || installDirectory == null ||
            !string.Equals(Path.GetDirectoryName(Path.GetFullPath(clientPath)), Path.GetFullPath(installDirectory), StringComparison.OrdinalIgnoreCase))
            return $"The client does not lie in the install folder: {clientPath}";

        var trust = ApplicationPeerTrust.VerifyPeer(clientPath, installDirectory);
        return trust.IsTrusted ? null : trust.Reason;
    }

    private static async Task ServeAsync(NamedPipeServerStream pipe, ServiceSuspensionManager services, int clientPid, string? clientPath)
    {
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
        try
        {
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                var response = Handle(line, services, clientPid, clientPath);
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, HelperJsonContext.Default.PipeResponse));
            }
        }
        catch (IOException)
        {
            // The app closed the pipe before its reply was written: the session ends as on a close.
        }
    }

    private static PipeResponse Handle(string line, ServiceSuspensionManager services, int clientPid, string? clientPath)
    {
        PipeRequest? request;
        try { request = JsonSerializer.Deserialize(line, HelperJsonContext.Default.PipeRequest); }
        catch (JsonException) { request = null; }
        if (request == null)
        {
            HelperAuditLogger.LogCommandResult("(unreadable)", false, "Request is not a JSON object");
            return PipeResponse.Error(HelperCommandDispatcher.InvalidRequestErrorCode, "Request is not a JSON object");
        }

        HelperAuditLogger.LogCommandReceived(request.Command, request.ExePath, request.Args, request.InfPath,
            request.DeviceInstanceId, clientPid, clientPath, request.HardwareId);
        PipeResponse response;
        try
        {
            response = HelperCommandDispatcher.Dispatch(request, services);
        }
        catch (Exception ex)
        {
            response = PipeResponse.Error(HelperCommandDispatcher.FailedErrorCode, ex.Message);
        }
        var allowed = response.Status == "ok";
        HelperAuditLogger.LogCommandResult(request.Command, allowed, allowed ? null : response.Message);
        return response;
    }
}
