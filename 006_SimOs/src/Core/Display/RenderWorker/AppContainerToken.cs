using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// Reads a process's token: whether it runs in an AppContainer, and whether that container is less
/// privileged (created without ALL_APPLICATION_PACKAGES). The host checks the suspended worker with
/// it, and the worker (which compiles this file too) reports its own token in Ready.
/// </summary>
internal static unsafe class AppContainerToken
{
    private const uint TokenQuery = 0x0008;
    private const int TokenIsAppContainer = 29;
    private const int TokenSecurityAttributes = 39;

    /// <summary>The token attribute Windows sets on a less privileged AppContainer.</summary>
    private const string NoAllApplicationPackages = "WIN://NOALLAPPPKG";

    public static bool IsAppContainer(IntPtr process)
    {
        if (!OpenProcessToken(process, TokenQuery, out SafeAccessTokenHandle token))
        {
            return false;
        }

        using (token)
        {
            return IsAppContainer(token);
        }
    }

    public static bool IsLessPrivilegedAppContainer(IntPtr process)
    {
        if (!OpenProcessToken(process, TokenQuery, out SafeAccessTokenHandle token))
        {
            return false;
        }

        using (token)
        {
            if (!IsAppContainer(token))
            {
                return false;
            }

            // The first call only reports the size the attribute list needs.
            GetTokenInformation(token, TokenSecurityAttributes, null, 0, out uint size);
            byte[] buffer = new byte[size];
            fixed (byte* pointer = buffer)
            {
                if (size == 0 || !GetTokenInformation(token, TokenSecurityAttributes, pointer, size, out _))
                {
                    return false;
                }

                var information = (ClaimSecurityAttributesInformation*)pointer;
                for (int i = 0; i < information->AttributeCount; i++)
                {
                    if (new string(information->Attributes[i].Name) == NoAllApplicationPackages)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }

    private static bool IsAppContainer(SafeAccessTokenHandle token)
    {
        uint value = 0;
        return GetTokenInformation(token, TokenIsAppContainer, &value, sizeof(uint), out _) && value != 0;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, void* information, uint length, out uint returnLength);

    /// <summary>CLAIM_SECURITY_ATTRIBUTES_INFORMATION.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ClaimSecurityAttributesInformation
    {
        public ushort Version;
        public ushort Reserved;
        public uint AttributeCount;
        public ClaimSecurityAttribute* Attributes;
    }

    /// <summary>CLAIM_SECURITY_ATTRIBUTE_V1.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ClaimSecurityAttribute
    {
        public char* Name;
        public ushort ValueType;
        public ushort Reserved;
        public uint Flags;
        public uint ValueCount;
        public void* Values;
    }
}
