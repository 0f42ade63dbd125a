namespace SimOs.Services.Sharing;

/// <summary>
/// A caller's answer to the collision prompt.
/// </summary>
public abstract record ShareImportChoice
{
    /// <summary>Call the whole thing off.</summary>
    public sealed record Cancel : ShareImportChoice;

    /// <summary>
    /// Import with no rename, used when nothing clashes.
    /// </summary>
    public sealed record Import          : ShareImportChoice;

    /// <summary>
    /// Replace the existing item in place; only offered where CanOverwrite allows it.
    /// </summary>
    public sealed record Overwrite     : ShareImportChoice;

    /// <summary>Take a fresh name and import a renamed copy.</summary>
    public sealed record ImportAsCopy(string Name) : ShareImportChoice;
}
