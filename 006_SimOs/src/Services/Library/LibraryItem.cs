using System.Collections.Generic;

namespace SimOs.Services.Library;

/// <summary>One row of the Library. Every <see cref="ILibraryContentKind"/> builds its own
/// rows; the Library itself only ever looks at this shape.</summary>
public sealed record LibraryItem
{
    /// <summary>
    /// Positional fields only; ExportRefusal, Handle and Author sit outside this constructor and
    /// are set through an object initializer, so they stay null when a kind leaves them out.
    /// </summary>
    public LibraryItem(
        ILibraryContentKind  Kind,
        string               Id,
        string               Name,
        LibraryGroupKey      Group,
        string               SourceNote,
        bool                 HasUpdate,
        string               License,
        bool                 IsOwn,
        string               ContentKey,
        object               Model)
    {
        this.Kind        = Kind;
        this.Id          = Id;
        this.Name        = Name;
        this.Group       = Group;
        this.SourceNote  = SourceNote;
        this.HasUpdate   = HasUpdate;
        this.License     = License;
        this.IsOwn       = IsOwn;
        this.ContentKey  = ContentKey;
        this.Model       = Model;
        // Starts empty rather than null, so the detail pane and the confirmation can enumerate it
        // without a null check.
        ExportWarnings   = System.Array.Empty<string>();
    }

    public ILibraryContentKind Kind { get; init; }

    /// <summary>The kind's own identifier: the page id for a page, the file name for an
    /// effect, the wheel key for persona data.</summary>
    public string Id { get; init; }
    public string Name { get; init; }

    public LibraryGroupKey Group { get; init; }

    public string SourceNote { get; init; }
    public bool HasUpdate { get; init; }

    /// <summary>The licence the marketplace attached; "arr" for All-Rights-Reserved. Empty
    /// for an item that carries none.</summary>
    public string License { get; init; }

    /// <summary>True when the row is the signed-in account's own.</summary>
    public bool IsOwn { get; init; }

    /// <summary>The cache entry a preview render is asked to draw, when the kind cached one.
    /// An item no kind cached an entry for has no key.</summary>
    public string ContentKey { get; init; }

    /// <summary>The kind's own object, for the detail pane and for the export to read.</summary>
    public object Model { get; init; }

    /// <summary>Lines the detail pane and a confirmation show before a copy-back. A
    /// warning, not a block.</summary>
    public IReadOnlyList<string> ExportWarnings { get; init; }

    /// <summary>
    /// Not set by the constructor, so it stays null unless a kind supplies it through an
    /// initializer.
    /// </summary>
    public string ExportRefusal { get; init; }

    /// <summary>The handle of the account the item came from.</summary>
    public string Handle { get; init; }

    /// <summary>The author's handle as shown on the card. Empty when the item names no
    /// author.</summary>
    public string Author { get; init; }

    /// <summary>
    /// Mirrors only the ten constructor parameters, in the same order; the initializer-only members
    /// are not deconstructed, so a new positional field must be added to both lists.
    /// </summary>
    public void Deconstruct(
        out ILibraryContentKind  Kind,
        out string               Id,
        out string               Name,
        out LibraryGroupKey      Group,
        out string               SourceNote,
        out bool                 HasUpdate,
        out string               License,
        out bool                 IsOwn,
        out string               ContentKey,
        out object               Model)
    {
        Kind        = this.Kind;
        Id          = this.Id;
        Name        = this.Name;
        Group       = this.Group;
        SourceNote  = this.SourceNote;
        HasUpdate   = this.HasUpdate;
        License     = this.License;
        IsOwn       = this.IsOwn;
        ContentKey  = this.ContentKey;
        Model       = this.Model;
    }
}
