namespace SimOs.Core.Expo;

/// <summary>
/// A wheel base that Studio found, and how its firmware stands against what
/// this Studio was built for.
/// </summary>
public sealed record ExpoFirmwareCandidate(
    Guid AdapterId,
    string Serial,
    string Model,
    Version? Current,
    Version Required,
    ExpoFirmwareState State)
{
    /// <summary>
    /// Whether this base needs writing at all.
    /// 
    /// Unknown (<c>Current == null</c>) counts as no: only a base known to be
    /// behind is offered an update.
    /// </summary>
    public bool NeedsUpdate => State == ExpoFirmwareState.Outdated;
}

/// <summary>How a base's firmware stands against the one Studio ships.</summary>
public enum ExpoFirmwareState
{
    /// <summary>At or beyond the required version — left alone.</summary>
    UpToDate,

    /// <summary>
    /// Behind the required version — the one an operator is shown and can
    /// update.
    /// </summary>
    Outdated,

    /// <summary>
    /// No version read from this base. Shown, but offered nothing.
    /// </summary>
    Unknown,
}
