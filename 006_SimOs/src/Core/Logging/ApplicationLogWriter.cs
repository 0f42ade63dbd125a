using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;

namespace SimOs.Core.Logging;

/// <summary>
/// One written log line, as <see cref="ApplicationLogWriter.Logged"/> hands it on. Source is the
/// logger's category.
/// </summary>
public sealed record LogEntry(DateTime TimeStamp, LogLevel LogLevel, string Source, string Message);

/// <summary>
/// Writes the app's log file (<c>IXTADOR simOS.log</c> in the log directory). The file left by the
/// previous run is moved to <see cref="ArchiveDirectory"/> first, stamped with its last write time.
/// </summary>
public sealed class ApplicationLogWriter : ILoggerProvider
{
    public const string LogFileName = "IXTADOR simOS.log";

    public static string DefaultLogDirectory => Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Logs");

    private readonly object _gate = new();
    private StreamWriter? _writer;

    public ApplicationLogWriter(string logDirectory)
    {
        ArchiveDirectory = Path.Combine(logDirectory, "Archive");
        try
        {
            Directory.CreateDirectory(logDirectory);
            var path = Path.Combine(logDirectory, LogFileName);
            if (File.Exists(path))
            {
                Directory.CreateDirectory(ArchiveDirectory);
                var stamp = File.GetLastWriteTime(path).ToString("yyyyMMdd-HHmmss");
                File.Move(path, Path.Combine(ArchiveDirectory, $"IXTADOR simOS {stamp}.log"), overwrite: true);
            }

            _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8);
            LogFileLocation = path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Without a file the entries still reach Logged.
            _writer = null;
        }
    }

    /// <summary>
    /// Raised for every entry written, on the thread that logged it.
    /// </summary>
    public event Action<LogEntry>? Logged;

    /// <summary>The current log file, or null when it could not be opened.</summary>
    public string? LogFileLocation { get; }

    /// <summary>Where the logs of earlier runs are kept.</summary>
    public string ArchiveDirectory { get; }

    public void Write(LogEntry entry, Exception? exception)
    {
        lock (_gate)
        {
            if (_writer != null)
            {
                try
                {
                    _writer.WriteLine($"{entry.TimeStamp:yyyy-MM-dd HH:mm:ss.fff} [{entry.LogLevel}] {entry.Source}: {entry.Message}");
                    if (exception != null) _writer.WriteLine(exception);
                    // Warnings and worse reach the disk at once, so a crash right after keeps them.
                    if (entry.LogLevel >= LogLevel.Warning) _writer.Flush();
                }
                catch (IOException)
                {
                    // A full disk loses lines, not the app.
                }
            }
        }

        Logged?.Invoke(entry);
    }

    public void Flush()
    {
        lock (_gate)
        {
            try { _writer?.Flush(); }
            catch (IOException) { }
        }
    }

    public ILogger CreateLogger(string categoryName) => new CategoryLogger(this, categoryName);

    public void Dispose()
    {
        lock (_gate)
        {
            try { _writer?.Dispose(); }
            catch (IOException) { }
            _writer = null;
        }
    }

    private sealed class CategoryLogger(ApplicationLogWriter owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            owner.Write(new LogEntry(DateTime.Now, logLevel, category, formatter(state, exception)), exception);
        }
    }
}
