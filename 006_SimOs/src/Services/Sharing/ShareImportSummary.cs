/*
 * Describes an incoming shared package for the import prompt: its names, author, detail and
 * warnings, a suggested copy name, an optional name-taken check, whether overwriting is allowed,
 * and an optional preview image.
 */
using System.Windows.Media.Imaging;

namespace SimOs.Services.Sharing;

public sealed record ShareImportSummary(
       string Title,
       string Name,
       string Author,
       string Detail,
       IReadOnlyList<string> WarningLines,
       string ExistingName,
       string SuggestedCopyName,
       Func<string, bool>? IsNameTaken  = null,
       bool                CanOverwrite = true)
{
    public string ExistsFormat { get; init; }

    /// <summary>Overwrite refusal for package kinds that cannot stomp in place.</summary>
    public string ExistsCannotOverwriteFormat { get; init; }

    public string CopyNameTakenMessage        { get; init; }

    /// <summary>
    /// OffersPreview and Preview are set independently, so Preview can still be null while
    /// OffersPreview is true.
    /// </summary>
    public bool            OffersPreview { get; init; }
    public BitmapSource?   Preview       { get; init; }
}
