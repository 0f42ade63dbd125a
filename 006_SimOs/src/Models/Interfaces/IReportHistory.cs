namespace SimOs.Models.Interfaces;

/// <summary>
/// Report history interface
/// </summary>
public interface IReportHistory
{
    /// <summary>
    /// USB mode under which this report was exchanged (0 = normal HID, 1 = bootloader HID, 2 = control CDC).
    /// </summary>
    int Mode { get; }

    /// <summary>
    /// Command byte included in the report history
    /// </summary>
    byte Command { get; }

    /// <summary>
    /// Single-line, human-readable summary of the report (e.g. "BootLoader::ProgramComplete" or "GetWheelType = {...}").
    /// </summary>
    public string Body { get; }
}
