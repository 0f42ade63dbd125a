namespace SimOs.Services.Sharing;

/// <summary>
///     What an export returns: the path that was written, or null, and the message for the person.
/// </summary>
public sealed record DashboardExportOutcome(string? Path, string? Message);
