namespace SimOs.Display.Contracts;

/// <summary>
/// Per-feature verdict written into the shared frame header.
/// </summary>
public enum VoCoreFeatureStatus : byte
{
    /// <summary>
    /// Zero means no verdict has been written yet, matching a header that has only been zeroed.
    /// </summary>
    NotReported = 0,
    Available = 1,
    FirmwareUnknown = 2,
    FirmwareTooOld = 3,
    ScreenUnsupported = 4,
}
