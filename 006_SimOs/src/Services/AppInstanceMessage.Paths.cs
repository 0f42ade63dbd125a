using System.IO;
using SimOs.Content.Led.Sharing;

namespace SimOs.Services;

public sealed partial record AppInstanceMessage
{
    /// <summary>
    /// Why a path offered for import is refused, or null when it is accepted: it must be a
    /// non-blank LED profile file name no longer than <see cref="MaxPathLength"/>.
    /// </summary>
    public static string? RejectImportCandidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "path is empty";
        if (path.Length > MaxPathLength) return "path is too long";
        return string.Equals(System.IO.Path.GetExtension(path), LedProfileShare.Extension, StringComparison.OrdinalIgnoreCase)
            ? null
            : "path is not an LED profile file";
    }
}
