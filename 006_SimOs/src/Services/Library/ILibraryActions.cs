namespace SimOs.Services.Library;

/// <summary>
/// One group's key: the bundle's group id, its display name, and whether its kind is a
/// supported device.
/// </summary>
public sealed record LibraryGroupKey(string Id, string DisplayName, bool IsDevice);

/// <summary>
/// The outcome of one library action. <see cref="Message"/> is a short, localized status line
/// suitable for a caption or a dialog body.
/// </summary>
/// <remarks>
/// <paramref name="Installed"/> is <see langword="true"/> when the action succeeded,
/// <see langword="false"/> when it stopped, with <paramref name="Message"/> saying why.
/// </remarks>
public sealed record LibraryInstallResult(bool Installed, string Message)
{
    /// <summary>
    /// <see langword="true"/> when the install wrote the item as a fresh copy. Defaults to
    /// <see langword="false"/>.
    /// </summary>
    public bool Copied { get; init; }
}

/// <summary>
/// A resolved library export: the file name and bytes, with the warnings and the refusal that
/// came with them.
/// </summary>
public sealed record LibraryExportFile(string FileName, byte[] Bytes, IReadOnlyList<string> Warnings, string? Refusal = null);
