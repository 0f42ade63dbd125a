namespace SimOs.Models.Enums;

/// <summary>
/// Enumerates the circumstances under which a software update check was performed.
/// </summary>
public enum UpdateCheckTrigger
{
    /// <summary>
    /// Check performed automatically by the update service.
    /// </summary>
    Automatic,

    /// <summary>
    /// Check performed in response to a direct user request.
    /// </summary>
    UserRequested,
}
