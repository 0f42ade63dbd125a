using System;
using System.Collections.Generic;

namespace SimOs.Services.Library;

/// <param name="Installed">Installed straight through with nothing in the way.</param>
/// <param name="NotInstalled">Held back unimported, each with its reason.</param>
public sealed record LibraryImportSummary(int Installed, IReadOnlyList<(string File, string Reason)> NotInstalled)
{
    /// <summary>
    /// How many items were still left when the summary was made, set separately from the
    /// constructor's counts; zero unless given.
    /// </summary>
    public int Remaining { get; init; }

    /// <summary>
    /// Files installed as copies beside an existing item, each with its own note; empty, never
    /// null, when none were.
    /// </summary>
    public IReadOnlyList<(string File, string Reason)> Copies { get; init; } = Array.Empty<(string, string)>();
}
