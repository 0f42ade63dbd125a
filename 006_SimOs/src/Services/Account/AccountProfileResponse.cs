using SimOs.Core;

namespace SimOs.Services.Account;

/// <summary>
/// The answer to one read of the account's public presence.
/// </summary>
/// <remarks>
/// <para><see cref="AccountProfileStatus.Ok"/> for an answering service —
/// <see cref="AccountProfile.DisplayName"/> still <see langword="null"/> when the profile
/// genuinely has none; <see cref="AccountProfileStatus.SignedOut"/> when there is no session
/// to speak for; <see cref="AccountProfileStatus.Failed"/> for everything else.</para>
/// <para>For the picture, <see cref="Value"/> holds the file's bytes on
/// <see cref="AccountProfileStatus.Ok"/>.</para>
/// </remarks>
/// <param name="Status">The outcome.</param>
/// <param name="Value">The account's profile, or the picture's bytes.</param>
public sealed record AccountProfileResponse<T>(AccountProfileStatus Status, T Value);
