using SimOs.Resources.Strings;

namespace SimOs.Services.Library.Kinds;

/// <summary>
///     A library kind whose import is not yet built: it names an envelope kind this version does not
///     import. Its formats still arrive here: one whole-file read and the named kind, nothing
///     written, offered once, and the generic import-unsupported refusal. It lists
///     nothing and exports nothing.
/// </summary>
internal sealed class DashboardUnsupportedKind : ILibraryContentKind
{
    /// <inheritdoc />
    public string Category => SharingStrings.Library_Category_Dashboards;

    /// <inheritdoc />
    public IReadOnlyList<string> Extensions { get; } = [".simosdash"];

    /// <inheritdoc />
    public bool IsInstallable => false;

    /// <inheritdoc />
    public Task<LibraryCandidate> EvaluateAsync(string sourcePath, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        // Only the path is checked; the bytes are never read, because every file of this kind is
        // refused the same way.
        ArgumentNullException.ThrowIfNull(sourcePath);
        // The bytes are dropped at once and the content key is empty, so this candidate holds
        // nothing and never collides with a real content key.
        return Task.FromResult(new LibraryCandidate(
            sourcePath,
            ReadOnlyMemory<byte>.Empty,
            this,
            Path.GetFileNameWithoutExtension(sourcePath),
            LibraryContentKinds.DashboardsGroup,
            LibraryStatus.CannotImport,
            SharingStrings.Refusal_DashboardsNotSupported,
            [],
            null,
            string.Empty,
            string.Empty));
    }

    /// <inheritdoc />
    public Task<LibraryInstallResult> InstallAsync(
        LibraryCandidate candidate,
        LibraryClashRule rule,
        Guid? target,
        CancellationToken ct)
        => Task.FromResult(new LibraryInstallResult(false, SharingStrings.Refusal_DashboardsNotSupported));

    /// <inheritdoc />
    public IEnumerable<LibraryItem> ListItems() => [];

    /// <inheritdoc />
    public Task<LibraryExportFile?> ExportAsync(LibraryItem item, CancellationToken ct) => Task.FromResult<LibraryExportFile?>(null);
}
