/*
 * Turns a row's kind, status, payload and choice into badge text, tone and a note through ordered
 * switches, where the first matching arm wins. A LibraryItem payload is checked before the status
 * arms, so item payloads get their own results. Group and category rows show their filtered count
 * as the note.
 */
using System.Globalization;
using SimOs.Resources.Strings;
using SimOs.Services.Library;

namespace SimOs.ViewModels.Library;

/// <summary>
/// Derives a flat row's badge, tone, and note text from its (kind, status, payload) without caching.
/// </summary>
public static class LibraryRowText {
    /// <summary>
    /// A LibraryItem payload never reaches the status arms except CannotImport: an item with status
    /// New and no update gets null. For other payloads, a status no arm names, such as NeedsChoice,
    /// shows Choice, or the choose-profile prompt when Choice is null.
    /// </summary>
    public static string Badge(LibraryRow row) => row switch {
        { Kind: not LibraryRowKind.Item } => null,
        { Payload: LibraryItem, Status: LibraryStatus.CannotImport } => SharingStrings.Library_Status_CannotExport,
        { Payload: LibraryItem { HasUpdate: true } } => SharingStrings.Library_Status_Update,
        { Payload: LibraryItem } => null,
        { Status: LibraryStatus.New } => SharingStrings.Library_Status_New,
        { Status: LibraryStatus.AlreadyHave } => SharingStrings.Library_Status_Have,
        { Status: LibraryStatus.Replaces } => SharingStrings.Library_Status_Replaces,
        { Status: LibraryStatus.CannotImport } => SharingStrings.Library_Status_CannotImport,
        { Choice: { } choice } => choice,
        _ => SharingStrings.Library_Status_ChooseProfile
    };

    /// <summary>
    /// CannotImport is tested first, so it is Critical whatever the payload.
    /// </summary>
    public static LibraryBadgeTone Tone(LibraryRow row) => row switch {
        { Status: LibraryStatus.CannotImport } => LibraryBadgeTone.Critical,
        { Payload: LibraryItem { HasUpdate: true } } => LibraryBadgeTone.Accent,
        { Payload: LibraryItem } => LibraryBadgeTone.Muted,
        { Status: LibraryStatus.New } => LibraryBadgeTone.Positive,
        { Status: LibraryStatus.Replaces or LibraryStatus.NeedsChoice } => LibraryBadgeTone.Caution,
        _ => LibraryBadgeTone.Muted
    };

    /// <summary>
    /// An item row whose payload is not a LibraryItem gets no note.
    /// </summary>
    public static string Note(LibraryRow row) => row switch {
        { Kind: LibraryRowKind.Item, Payload: LibraryItem item } => item.SourceNote,
        { Kind: not LibraryRowKind.Item } => row.Count.ToString(CultureInfo.CurrentCulture),
        _ => null
    };

    /// <summary>
    /// Only the two payload types carry warnings, so any other payload reports false.
    /// </summary>
    public static bool HasWarnings(LibraryRow row) => row.Payload switch {
        LibraryCandidate candidate => candidate.Warnings.Count > 0,
        LibraryItem item => item.ExportWarnings.Count > 0,
        _ => false
    };
}
