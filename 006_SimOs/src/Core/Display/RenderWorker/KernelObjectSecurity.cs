/*
 * Creates named pipes, events and pagefile-backed mappings whose security descriptors come from an
 * SDDL string built by BuildSddl. Each creator rejects an object whose name already exists, so
 * callers never end up sharing an object made by someone else; pipes also get a deny ACE for
 * network logons.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// Creates named kernel objects (pipes, events and file mappings) with explicit access-control lists.
/// Pipes additionally deny network logons.
/// </summary>
internal static class KernelObjectSecurity
{
    /// <summary>
    /// Denies generic all access to the NETWORK logon SID.
    /// </summary>
    private const string DenyNetworkLogons = "(D;;GA;;;NU)";

    /// <summary>Builds a discretionary ACL that grants full access to SYSTEM, the user and, when given,
    /// the AppContainer SID.</summary>
    public static string BuildSddl(string userSid, string? appContainerSid) =>
        appContainerSid is null
            ? $"D:(A;;GA;;;SY)(A;;GA;;;{userSid})"
            : $"D:(A;;GA;;;SY)(A;;GA;;;{userSid})(A;;GA;;;{appContainerSid})";

    /// <summary>Creates a single-instance, asynchronous, bidirectional byte pipe with the given ACL and
    /// network logons denied.</summary>
    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Ownership transfers to the returned CLR stream, which releases the native handle.")]
    public static NamedPipeServerStream CreatePipe(string pipeName, string sddl)
    {
        var security = new PipeSecurity();
        // Inserting at index 2 places the deny ACE right after "D:", ahead of every allow ACE,
        // e.g. "D:(A;;GA;;;SY)…" becomes "D:(D;;GA;;;NU)(A;;GA;;;SY)…".
        security.SetSecurityDescriptorSddlForm(sddl.Insert(2, DenyNetworkLogons));
        // One server instance with FirstPipeInstance makes creation fail if a pipe with this name
        // already exists; buffer sizes of 0 leave them to the system.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            0,
            0,
            security,
            HandleInheritability.None);
    }

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Ownership transfers to the returned CLR wait handle, which releases the native handle.")]
    public static EventWaitHandle CreateEvent(string name, string sddl)
    {
        var security = new EventWaitHandleSecurity();
        security.SetSecurityDescriptorSddlForm(sddl);
        // Auto-reset and initially unsignalled; created reports whether this call made the object.
        var handle = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, name, out bool created, security);
        if (!created)
        {
            handle.Dispose();
            throw new InvalidOperationException($"The event '{name}' already exists.");
        }

        return handle;
    }

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "The handle value is owned by SafeKernelHandle after CreateFileMapping returns.")]
    public static unsafe SafeKernelHandle CreateMapping(string name, long size, string sddl)
    {
        // Revision 1 is the only SDDL revision; the native descriptor is freed in the finally
        // block whatever happens next.
        if (!RenderWorkerNative.ConvertStringSecurityDescriptorToSecurityDescriptorW(
            sddl,
            1,
            out nint descriptor,
            out _))
        {
            throw new InvalidOperationException(
                $"The access-control list could not be converted (error {Marshal.GetLastPInvokeError()}).");
        }

        try
        {
            var attributes = new RenderWorkerNative.SecurityAttributes
            {
                Length = (uint)sizeof(RenderWorkerNative.SecurityAttributes),
                SecurityDescriptor = descriptor
            };
            // A handle of -1 asks for a mapping backed by the paging file; the size is split into
            // high and low 32 bits, e.g. 0x1_0000_0000 gives high 1 and low 0.
            nint value = RenderWorkerNative.CreateFileMappingW(
                -1,
                &attributes,
                RenderWorkerNative.PageReadWrite,
                (uint)((ulong)size >> 32),
                unchecked((uint)size),
                name);
            // Read at once, because an existing mapping is returned as a valid handle with
            // ErrorAlreadyExists set.
            int error = Marshal.GetLastPInvokeError();
            if (value == 0)
            {
                throw new InvalidOperationException($"The mapping '{name}' could not be created (error {error}).");
            }

            // Wrapped first so the handle is closed when the name turns out to exist.
            var handle = new SafeKernelHandle(value);
            if (error == RenderWorkerNative.ErrorAlreadyExists)
            {
                handle.Dispose();
                throw new InvalidOperationException($"The mapping '{name}' already exists.");
            }

            return handle;
        }
        finally
        {
            _ = RenderWorkerNative.LocalFree(descriptor);
        }
    }
}
