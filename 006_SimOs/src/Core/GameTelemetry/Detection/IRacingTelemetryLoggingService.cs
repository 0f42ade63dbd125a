/*
 * Reads and turns on the irsdkLog360Hz setting in iRacing's app.ini. GetState maps the file to one
 * of four states: missing, enabled, disabled, or unreadable. EnableLog360Hz reads the file,
 * succeeds at once if the setting is already on, and refuses while the process detector reports
 * iRacing running. Otherwise it asks IRacingAppIniEditor for the edited text, then backs up and
 * replaces the file. Read and write failures are logged and returned as failed results with
 * user-facing messages.
 */
using System;
using System.IO;
using SimOs.Core.IO;
using SimOs.Core.Logging;

namespace SimOs.Core.GameTelemetry.Detection;

[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IIRacingTelemetryLoggingService))]
public sealed class IRacingTelemetryLoggingService : IIRacingTelemetryLoggingService
{
    private readonly ILoggerAdapter<IRacingTelemetryLoggingService> _logger;
    private readonly IIRacingProcessDetector _processDetector;

    // Internal so tests can point it at a temp file instead of Documents.
    internal string AppIniPath { get; set; } = Path.Combine(UserDocuments.Folder, "iRacing", "app.ini");

    public IRacingTelemetryLoggingService(
        ILoggerAdapter<IRacingTelemetryLoggingService> logger,
        IIRacingProcessDetector processDetector)
    {
        _logger = logger;
        _processDetector = processDetector;
    }

    public IRacingLog360HzState GetState()
    {
        if (!File.Exists(AppIniPath))
        {
            return IRacingLog360HzState.FileNotFound;
        }

        try
        {
            var content = File.ReadAllText(AppIniPath);
            var enabled = IRacingAppIniEditor.TryGetLog360Hz(content);
            // Any result other than true reads as Disabled, so a setting the editor can't find is
            // reported the same as one switched off.
            return enabled == true
                ? IRacingLog360HzState.Enabled
                : IRacingLog360HzState.Disabled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not read app.ini at {Path}: {Error}", AppIniPath, ex.Message);
            // Unknown keeps an unreadable file apart from FileNotFound, which is checked before
            // the read.
            return IRacingLog360HzState.Unknown;
        }
    }

    public IRacingLog360HzResult EnableLog360Hz()
    {
        if (!File.Exists(AppIniPath))
        {
            return new IRacingLog360HzResult(
                false,
                "iRacing's app.ini was not found. Launch iRacing at least once, then try again.");
        }

        string content;
        try
        {
            content = File.ReadAllText(AppIniPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not read app.ini at {Path}: {Error}", AppIniPath, ex.Message);
            return new IRacingLog360HzResult(false, $"Could not read app.ini: {ex.Message}");
        }

        // This runs before the running-process check, so an already-enabled setting reports
        // success even while iRacing is open.
        if (IRacingAppIniEditor.TryGetLog360Hz(content) == true)
        {
            return new IRacingLog360HzResult(true, "360 Hz telemetry logging is already enabled.");
        }

        if (_processDetector.IsRunning())
        {
            return new IRacingLog360HzResult(
                false,
                "iRacing is running. Close it and try again - iRacing rewrites app.ini when it exits, which would discard this change.");
        }

        var newContent = IRacingAppIniEditor.SetLog360Hz(content, true);
        // A null result returns before the backup or write, leaving app.ini untouched.
        if (newContent == null)
        {
            return new IRacingLog360HzResult(false, "Could not find the irsdkLog360Hz setting in app.ini.");
        }

        try
        {
            // Backup before overwriting - purely safety, in case the user
            // later wants to restore exactly what iRacing had wrote.
            File.Copy(AppIniPath, AppIniPath + ".ixtador-backup", overwrite: true);
            // If the backup copy throws, this write is skipped. The backup is overwritten each
            // time, so it holds the contents from just before the latest change.
            SafeFile.WriteAllTextAtomic(AppIniPath, newContent);
            _logger.LogInformation("Enabled 360 Hz telemetry logging in {Path}", AppIniPath);
            return new IRacingLog360HzResult(true, "360 Hz telemetry logging enabled.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not update app.ini at {Path}: {Error}", AppIniPath, ex.Message);
            return new IRacingLog360HzResult(false, $"Could not update app.ini: {ex.Message}");
        }
    }
}
