using System.IO;
using System.Runtime.InteropServices;

namespace SimOs.Core.CrashHandling;

/// <summary>
/// Sends the process's standard error to <c>fatal-errors.log</c> in the log directory, where the
/// runtime writes what it says on its way down (a stack overflow leaves nothing else). The file a
/// previous run left is kept as <c>fatal-errors.previous.log</c>.
/// </summary>
public static class FatalErrorLog
{
    public const string FileName = "fatal-errors.log";
    public const string PreviousFileName = "fatal-errors.previous.log";

    private const int StdErrorHandle = -12;

    /// <summary>Kept open for the life of the process.</summary>
    private static FileStream? _stream;

    /// <summary>The file standard error goes to, or null when it was not redirected.</summary>
    public static string? FilePath { get; private set; }

    /// <summary>Why standard error was not redirected, when it was not.</summary>
    public static string? RedirectFailure { get; private set; }

    /// <summary>What the previous run wrote to standard error, or null when it wrote nothing.</summary>
    public static string? PreviousRunOutput { get; private set; }

    public static void RedirectStandardError(string logDirectory)
    {
        try
        {
            Directory.CreateDirectory(logDirectory);
            var path = Path.Combine(logDirectory, FileName);
            if (File.Exists(path))
            {
                var previous = File.ReadAllText(path);
                if (previous.Length > 0)
                {
                    PreviousRunOutput = previous;
                    File.Copy(path, Path.Combine(logDirectory, PreviousFileName), overwrite: true);
                }
            }

            _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            if (!SetStdHandle(StdErrorHandle, _stream.SafeFileHandle.DangerousGetHandle()))
            {
                RedirectFailure = $"SetStdHandle failed with error {Marshal.GetLastPInvokeError()}.";
                return;
            }

            Console.SetError(new StreamWriter(_stream) { AutoFlush = true });
            FilePath = path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or DllNotFoundException or EntryPointNotFoundException)
        {
            RedirectFailure = exception.Message;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetStdHandle(int nStdHandle, IntPtr hHandle);
}
