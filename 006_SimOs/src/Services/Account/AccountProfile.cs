namespace SimOs.Services.Account;

/// <summary>
/// The signed-in account's public presence, trimmed to what the app shows — a name for the
/// profile card and whether a picture exists.
/// </summary>
/// <param name="DisplayName">
/// The name the account page shows; <see langword="null"/> until one is set.
/// </param>
/// <param name="HasPhoto">
/// Whether a picture exists.
/// </param>
public sealed record AccountProfile(string? DisplayName, bool HasPhoto);
