using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SimOs.Services.Sharing;

namespace SimOs.Services.Library;

/// <summary>
/// Reads a file of sharable content, installs it, lists that same content's items back out from disk and lets the owner export one of those items as a file to share. One instance per concrete share type the owner's library knows about; each knows which extensions its own file type ends in. <see cref="Category"/> is the readable name of that same group - what the owner sees in the drop area's own filter.
/// </summary>
public interface ILibraryContentKind
{
    /// <summary>
    /// The readable display name of this content's own group (<c>"LED profile"</c>, <c>"LED rule set"</c>, <c>"Tablet dashboard"</c>...) - drives the drop area's content filter's own <c>Content ▾</c> dropdown label and each item's own trailing chip.
    /// </summary>
    string Category { get; }

    /// <summary>
    /// Every file extension this kind's own content can arrive as.
    /// </summary>
    IReadOnlyList<string> Extensions { get; }

    /// <summary>The <i>folder</i> extensions this kind accepts - the same as <see cref="Extensions"/> unless a kind says otherwise, since a content type's folder shape can differ from its own file one.</summary>
    IReadOnlyList<string> FolderExtensions => Extensions;

    /// <summary>
    /// <see langword="false"/> when this kind's items <i>cannot be installed on this build at all</i>; <see langword="true"/> for everything that <i>is</i> installable.
    /// </summary>
    bool IsInstallable => true;

    /// <summary>
    /// The order kinds are evaluated in; zero unless a kind says otherwise. Nothing shown here
    /// sorts by it, so its direction and tie-breaking are set by whoever reads it.
    /// </summary>
    int EvaluationOrder => 0;

    /// <summary>Evaluates a single content file's bytes - each kind owns its own version-match/integrity and schema rules.</summary>
    System.Threading.Tasks.Task<LibraryCandidate> EvaluateAsync(string sourcePath, ReadOnlyMemory<byte> bytes, CancellationToken ct);

    /// <summary>
    /// Installs a candidate this same kind produced, honouring whatever clash rule's been chosen - a clash is worked out right here, off the file's own source-of-truth id, <i>at install time</i> (never from the candidate's own dropping snapshot); a no-clash install is a plain import regardless of rule.
    /// </summary>
    Task<LibraryInstallResult> InstallAsync(LibraryCandidate candidate, LibraryClashRule rule, Guid? target, CancellationToken ct);

    /// <summary>Enumerates every item of this kind currently on disk (own and imported) - this kind only, never another's.</summary>
    IEnumerable<LibraryItem> ListItems();

    /// <summary>
    /// Shapes a share file out of one of the owner's own items, rendered to an in-memory file, no UI. Never marks anything as shared - that is left to the caller once the file has actually been delivered.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Thrown when this kind's own item has no file behind it, can't be shared at all, or its own content trips one of its own refusal clauses.
    /// </exception>
    Task<LibraryExportFile> ExportAsync(LibraryItem item, CancellationToken ct);

    /// <summary>How many bytes <paramref name="candidate"/> holds - zero when it holds none.</summary>
    long HeldBytes(LibraryCandidate candidate) => candidate.Bytes.Length;

    /// <summary>Gets <paramref name="candidate"/> back without its held bytes.</summary>
    LibraryCandidate DropBytes(LibraryCandidate candidate) => candidate with { Bytes = default };

    /// <summary>
    /// The owners <paramref name="candidate"/> can be installed for, in the order they're offered. None by default.
    /// </summary>
    IReadOnlyList<LibraryChoiceTarget> ChoiceTargets(LibraryCandidate candidate) => Array.Empty<LibraryChoiceTarget>();

    /// <summary>The owner's preview of <paramref name="candidate"/>, drawn before anything is installed - each kind's own renderer, which is why this lives beside <see cref="EvaluateAsync"/> and not in the view. <see langword="null"/> when there is nothing to draw.</summary>
    Task<BitmapSource?> RenderCandidatePreviewAsync(LibraryCandidate candidate, CancellationToken ct) => Task.FromResult<BitmapSource?>(null);

    /// <summary>An item's own preview, drawn on demand. <see langword="null"/> when there is nothing to draw.</summary>
    Task<BitmapSource?> RenderItemPreviewAsync(LibraryItem item, CancellationToken ct) => Task.FromResult<BitmapSource?>(null);
}
