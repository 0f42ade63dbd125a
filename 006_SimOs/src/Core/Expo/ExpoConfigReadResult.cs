namespace SimOs.Core.Expo;

/// <summary>
/// What an <c>expo.json</c> read found. Matching on the outcome keeps a
/// damaged file and a missing one apart.
/// </summary>
public sealed record ExpoConfigReadResult
{
    /// <summary>
    /// Decides which of Config and ErrorMessage means anything: Config only for Loaded,
    /// ErrorMessage only for Unreadable, both null for FileMissing.
    /// </summary>
    public required ExpoConfigReadStatus Status { get; init; }

    /// <summary>
    /// Null unless Status is Loaded; an empty or null-parsing file still yields a non-null default
    /// config here.
    /// </summary>
    public ExpoConfig? Config { get; init; }

    /// <summary>
    /// Null unless Status is Unreadable; holds the caught exception's message as it stood.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// The definition stands — <see cref="Config"/> is set. An empty file
    /// counts: reading it succeeded.
    /// </summary>
    public static ExpoConfigReadResult Loaded(ExpoConfig config) =>
        new() { Status = ExpoConfigReadStatus.Loaded, Config = config };

    /// <summary>
    /// No <c>expo.json</c> there.
    /// </summary>
    public static ExpoConfigReadResult FileMissing() =>
        new() { Status = ExpoConfigReadStatus.FileMissing };

    /// <summary>
    /// The definition is there but cannot be read: it is not valid JSON, or
    /// the file could not be opened (<c>IOException</c>,
    /// <c>UnauthorizedAccessException</c>).
    /// </summary>
    public static ExpoConfigReadResult Unreadable(string errorMessage) =>
        new() { Status = ExpoConfigReadStatus.Unreadable, ErrorMessage = errorMessage };
}
