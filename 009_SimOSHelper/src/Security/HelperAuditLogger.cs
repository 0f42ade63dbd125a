using System.Text;

namespace SimOs.Helper.Security;

/// <summary>
/// Structured audit logger for the helper's trust boundary.
/// Writes to IXTADOR simOS\Logs\Helper\helper-audit.log under the helper documents folder.
/// Thread-safe; flushes immediately on each write.
/// </summary>
internal static class HelperAuditLogger
{
    private static readonly string LogDirectory =
        Path.Combine(HelperDocuments.Folder, "IXTADOR simOS", "Logs", "Helper");

    private static readonly string LogFilePath =
        Path.Combine(LogDirectory, "helper-audit.log");

    /// <summary>
    /// One lock covers lazy creation of the writer, every write, and Dispose, so lines never
    /// interleave.
    /// </summary>
    private static readonly Lock FileLock = new();

    private static StreamWriter? _writer;

    public static void LogCommandReceived(
        string command,
        string? exePath = null,
        string? args = null,
        string? infPath = null,
        string? deviceInstanceId = null,
        int clientPid = 0,
        string? clientPath = null,
        string? hardwareId = null)
    {
        // Unknown commands log no detail fields, only the command, client pid and client path.
        var detail = command switch
        {
            "run-installer" =>
                $"exePath=\"{exePath ?? "null"}\" args=\"{args ?? string.Empty}\"",
            "driver-update" =>
                $"hardwareId=\"{hardwareId ?? "null"}\" infPath=\"{infPath ?? "null"}\"",
            "usb-reset-port" or "usb-restart-device" =>
                $"deviceInstanceId=\"{deviceInstanceId ?? "null"}\"",
            _ => string.Empty
        };
        Write($"RECEIVED command={command} {detail} clientPid={clientPid} clientPath=\"{clientPath ?? "unknown"}\"");
    }

    public static void LogCommandResult(string command, bool allowed, string? reason = null)
    {
        var result = allowed ? "Allowed" : $"Denied reason=\"{reason}\"";
        Write($"RESULT   command={command} result={result}");
    }

    public static void LogVerifiedFile(string command, string? signerSubject, string sha256)
    {
        Write($"VERIFIED command={command} signer=\"{signerSubject ?? "none"}\" sha256={sha256}");
    }

    public static void LogSessionEvent(string @event, string? detail = null)
    {
        Write($"SESSION  event={@event}{(detail != null ? $" detail=\"{detail}\"" : string.Empty)}");
    }

    public static void Dispose()
    {
        // After Dispose, the next Write reopens the file, because _writer is reset to null.
        using var _ = FileLock.EnterScope();
        _writer?.Dispose();
        _writer = null;
    }

    private static void Write(string message)
    {
        // The whole message is sanitized once here, so a CR or LF in any interpolated field cannot
        // start a new line. The timestamp is taken before the lock is entered.
        var line = $"{DateTime.UtcNow:yyyy-MM-dd_HH-mm-ss.fff}Z | [INFO] - Audit: {Sanitize(message)}";
        using var _ = FileLock.EnterScope();
        try
        {
            if (_writer == null)
            {
                Directory.CreateDirectory(LogDirectory);
                // With AutoFlush enabled, each line reaches the file before Write returns.
                _writer = new StreamWriter(LogFilePath, append: true, encoding: Encoding.UTF8)
                {
                    AutoFlush = true
                };
            }
            _writer.WriteLine(line);
        }
        catch { /* Audit log failure must not break the helper */ }
    }

    /// <summary>
    /// Escapes CR and LF characters in a value before it is interpolated into an audit line.
    /// A CR or LF in an untrusted value could forge a new log entry (log injection,
    /// CWE-117). Other control characters are replaced with a space so the value stays
    /// traceable while every audit entry remains a single line.
    /// </summary>
    internal static string Sanitize(string value)
    {
        // The capacity is only a starting size. Escaped CR and LF grow the output by one character
        // each.
        var builder = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            switch (c)
            {
                case '\r':
                    builder.Append("\\r");
                    break;
                case '\n':
                    builder.Append("\\n");
                    break;
                default:
                    builder.Append(char.IsControl(c) ? ' ' : c);
                    break;
            }
        }

        return builder.ToString();
    }
}
