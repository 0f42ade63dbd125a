using System;
using System.Collections.Generic;

namespace SimOs.Services.Library;

/// <summary>
/// One piece of content the library has read, and what it found about it. Entirely transient and in memory.
/// </summary>
/// <param name="SourcePath">Where the content was read from (a drag-and-drop file or an already-installed folder).</param>
/// <param name="Bytes">The file's own bytes - empty when nothing is held for this item.</param>
/// <param name="Kind">Which kind of content this is.</param>
/// <param name="Name">The item's own display name.</param>
/// <param name="Group">Which of the drop area's filter groups this shows against.</param>
/// <param name="Status">What the check found - drives the strip's badge and the action's own gating.</param>
/// <param name="Reason">The plain-English line shown under the badge, <see langword="null"/> when there is none to give.</param>
/// <param name="Warnings">Plain-English warnings about the content.</param>
/// <param name="ItemId">The file's own source-of-truth identity - <see langword="null"/> when it has none.</param>
/// <param name="ContentKey">What's compared for the "same identity, different content" check.</param>
/// <param name="Evaluation">The kind's own evaluation result.</param>
public sealed record LibraryCandidate(
    string SourcePath,
    ReadOnlyMemory<byte> Bytes,
    ILibraryContentKind Kind,
    string Name,
    LibraryGroupKey Group,
    LibraryStatus Status,
    string? Reason,
    IReadOnlyList<string> Warnings,
    string? ItemId,
    string? ContentKey,
    object? Evaluation)
{
    /// <summary>
    /// The content's author when the kind's reader found one; null otherwise, and left out of the
    /// positional identity so existing constructions keep compiling.
    /// </summary>
    public string? Author { get; init; }
}
