namespace SimOs.Models;

/// <summary>
/// Whether a diagnostics bundle includes the SimHub logs. NotSet until the user has been asked;
/// Ask asks every time.
/// </summary>
public enum SimHubLogsPreference
{
    NotSet,
    Ask,
    Always,
    Never
}
