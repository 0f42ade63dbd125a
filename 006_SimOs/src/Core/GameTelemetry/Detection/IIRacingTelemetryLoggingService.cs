namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Represents the outcome of reading or toggling the iRacing 360 Hz telemetry logging flag
/// via the app.ini file.
/// </summary>
public enum IRacingLog360HzState
{
    /// <summary>
    /// The app.ini flag is set, so 360 Hz mode is active.
    /// </summary>
    Enabled,

    /// <summary>
    /// The app.ini flag is not set, so 360 Hz mode is inactive.
    /// </summary>
    Disabled,

    /// <summary>
    /// app.ini was not found at the expected Documents\iRacing\app.ini location.
    /// Consumers should show an informational note rather than an error, as the most common
    /// cause is that iRacing has never been launched since installation.
    /// </summary>
    FileNotFound,

    /// <summary>
    /// app.ini was found but the flag could not be located, or the file could not be read
    /// due to an I/O error.
    /// </summary>
    Unknown
}

/// <summary>
/// Manages writing and reading the iRacing app.ini flag that enables 360 Hz high-frequency
/// telemetry mode.
///
/// iRacing reads its configuration from:
///   <c>Documents\iRacing\app.ini</c>
///
/// All file I/O is contained within the implementing class.
/// Consumers must only call methods on this interface — never construct file paths or
/// manipulate streams directly.
/// </summary>
public interface IIRacingTelemetryLoggingService
{
    /// <summary>
    /// Reads the current 360 Hz enable state from iRacing's app.ini file.
    /// Does not modify any file.
    /// </summary>
    IRacingLog360HzState GetState();

    /// <summary>
    /// Writes the 360 Hz flag into iRacing's app.ini file.
    /// After a successful write, iRacing must be relaunched for the setting to take effect.
    /// </summary>
    IRacingLog360HzResult EnableLog360Hz();
}
