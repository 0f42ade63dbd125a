using System.IO;
using SimOs.Core.Logging;

namespace SimOs.Core;

/// <summary>
/// Manufacturing mode, kept on this machine as a flag file beside the user configuration. The
/// file is read when the setting is created; the About page toggles it, and services built with
/// the host see the change after a restart.
/// </summary>
public sealed class ManufacturingModeSetting
{
    private readonly string _flagFilePath;
    private readonly ILoggerAdapter? _logger;

    public ManufacturingModeSetting(string? flagFilePath = null, ILoggerAdapter? logger = null)
    {
        _flagFilePath = flagFilePath ?? Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "manufacturing-mode.flag");
        _logger = logger;
        IsEnabled = File.Exists(_flagFilePath);
    }

    public bool IsEnabled { get; private set; }

    /// <summary>Raised after <see cref="Toggle"/> has changed <see cref="IsEnabled"/>.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Flips the mode and returns the new state. When the flag file cannot be written or removed,
    /// the mode stays as it was.
    /// </summary>
    public bool Toggle()
    {
        try
        {
            if (IsEnabled)
            {
                File.Delete(_flagFilePath);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_flagFilePath)!);
                File.WriteAllText(_flagFilePath, string.Empty);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning("Manufacturing mode could not be changed: {Reason}", exception.Message);
            return IsEnabled;
        }

        IsEnabled = !IsEnabled;
        Changed?.Invoke(this, EventArgs.Empty);
        return IsEnabled;
    }
}
