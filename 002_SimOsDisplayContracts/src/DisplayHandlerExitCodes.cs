/*
 * Names the integer exit codes that the display handler process ends with, one code for each
 * failure reason.
 */
namespace SimOs.Display.Contracts;

/// <summary>
/// Process exit codes of the display handler.
/// </summary>
public static class DisplayHandlerExitCodes
{
    /// <summary>
    /// Zero is the usual success exit code, and the failure codes 1 to 10 are all distinct.
    /// </summary>
    public const int Success = 0;
    public const int InvalidArguments = 1;
    public const int DeviceNotFound = 2;
    public const int DeviceDisconnected = 3;
    public const int IpcConnectionLost = 4;
    public const int ParentProcessDied = 5;
    public const int UnhandledException = 6;
    public const int InitializationTimeout = 7;
    public const int TooManyFrameErrors = 8;
    public const int ProtocolVersionMismatch = 9;
    public const int DeviceInUse = 10;
}
