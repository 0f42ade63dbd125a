using System.IO;
using System.Text;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SimOs.Services;

/// <summary>
/// Names and builders for the channel by which a second copy of the app asks the
/// running instance to show its main window, optionally handing over a file.
/// </summary>
public static class AppInstanceChannel
{
    /// <summary>
    /// How long a second launch waits to reach a running copy before it gives up
    /// and lets its message box appear instead.
    /// </summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// The channel name, unique to the current user, so one user's copy neither
    /// hears nor gets woken by another's.
    /// </summary>
    public static string PipeName { get; } =
        $"LandeTorAppInstance-{WindowsIdentity.GetCurrent().User!.Value}";

    /// <summary>
    /// Creates the server's end of the channel. The current user owns it and may
    /// connect to it; network logons are denied.
    /// </summary>
    internal static NamedPipeServerStream CreateServer(string pipeName)
    {
        // The current user's SID both owns the pipe and is the only account granted access, so the
        // server side matches what Send checks as the owner.
        var user = WindowsIdentity.GetCurrent().User!;
        var access = new PipeSecurity();
        access.SetOwner(user);
        // Deny rules take precedence over allow, so a network logon is refused even if it is this
        // same user.
        access.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Deny));
        access.AddAccessRule(new PipeAccessRule(
            user,
            PipeAccessRights.ReadWrite
                | PipeAccessRights.ReadAttributes
                | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadExtendedAttributes
                | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadPermissions
                | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        // One instance, inbound only; FirstPipeInstance makes creation fail if the name already
        // exists, so a process that took the name first is never joined.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.In,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            0,
            0,
            access);
    }

    /// <summary>
    /// Sends a plain activation — a second launch with no file to hand over. A
    /// refused connection, a rejected name and a dropped pipe all come back false,
    /// so the caller can show its own message box instead.
    /// </summary>
    public static bool SendActivate(string pipeName, TimeSpan connectTimeout) =>
        Send(pipeName, new AppInstanceMessage(AppInstanceMessageType.BringToFront, null), connectTimeout);

    /// <summary>
    /// Sends a message to the running instance. A refused connection, a rejected
    /// name and a dropped pipe all come back false, so the caller can show its own
    /// message box instead.
    /// </summary>
    public static bool Send(string pipeName, AppInstanceMessage message, TimeSpan connectTimeout) =>
        Send(pipeName, message, connectTimeout, expectedOwner: WindowsIdentity.GetCurrent().User!);

    /// <summary>
    /// Sends a message to the running instance and requires that the pipe at the
    /// end of the channel is owned by <paramref name="expectedOwner"/>, as the
    /// kernel reports it rather than as the pipe says of itself, so a process that
    /// holds the name without being ours receives nothing.
    /// </summary>
    internal static bool Send(string pipeName, AppInstanceMessage message, TimeSpan connectTimeout,
        SecurityIdentifier expectedOwner) =>
        Send(pipeName, message, connectTimeout, expectedOwner, true);

    internal static bool Send(string pipeName, AppInstanceMessage message, TimeSpan connectTimeout,
        SecurityIdentifier expectedOwner, bool grantForeground)
    {
        try
        {
            // Encoded before connecting, so an unencodable message never occupies the server's
            // single slot.
            var bytes = EncodeOrBringToFront(message);
            // Identification-level impersonation lets the server learn who is calling without
            // acting as this user.
            using var client = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeAccessRights.WriteData
                    | PipeAccessRights.ReadPermissions
                    | PipeAccessRights.Synchronize,
                PipeOptions.None,
                TokenImpersonationLevel.Identification,
                HandleInheritability.None);
            // Throws TimeoutException after the wait; the catch below turns that into false.
            client.Connect((int)connectTimeout.TotalMilliseconds);

            // The owner comes from the pipe's security descriptor; a pipe held under another
            // account fails here before any bytes are written.
            if (client.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
                || owner != expectedOwner)
            {
                return false;
            }

            // The instance is about to raise its own window; letting it take the
            // foreground keeps the raise a plain show rather than a taskbar flash.
            if (grantForeground)
            {
                GrantForegroundToServer(client);
            }

            // Disposing the client closes the pipe, and that end of file is what the server's read
            // waits for.
            client.Write(bytes);
            client.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void GrantForegroundToServer(NamedPipeClientStream client)
    {
        // Needs nothing but the connection just made; if the kernel refuses, the
        // message is still sent.
        if (Windows.Win32.PInvoke.GetNamedPipeServerProcessId(client.SafePipeHandle, out var server))
        {
            // A failed grant is ignored; the caller only loses the foreground raise.
            Windows.Win32.PInvoke.AllowSetForegroundWindow(server);
        }
    }

    // A message this side cannot encode still has to wake the running instance, or
    // the user who double-clicked a file sees nothing and clicks again. The message
    // that cannot be sent also cannot have passed the receiving end's size check, so
    // the fallback loses nothing it could have delivered.
    private static byte[] EncodeOrBringToFront(AppInstanceMessage message)
    {
        try
        {
            var bytes = message.ToUtf8();
            // Anything over MaxBytes would be rejected by the listener, so only a plain activation
            // is sent in its place.
            if (bytes.Length <= AppInstanceMessage.MaxBytes)
            {
                return bytes;
            }
        }
        catch (EncoderFallbackException)
        {
            // A path with lone surrogates has no UTF-8 encoding; fall back rather
            // than throw, which would swallow the activation with the message.
        }

        // A BringToFront with no path always encodes and fits within MaxBytes.
        return new AppInstanceMessage(AppInstanceMessageType.BringToFront, null).ToUtf8();
    }
}
