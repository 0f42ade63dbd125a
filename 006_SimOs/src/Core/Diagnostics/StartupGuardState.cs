/*
 * Immutable record of startup-guard bookkeeping: the count of consecutive unclean starts, when the
 * last one happened, whether a crash was recorded, and which content was activated.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.Diagnostics;

public sealed record StartupGuardState(
    int ConsecutiveUncleanStarts,
    string? LastActivatedContent,
    DateTimeOffset? LastUncleanAt,
    bool CrashRecorded = false,
    IReadOnlyDictionary<string, string>? ActivatedContent = null)
{
    public static StartupGuardState Empty { get; } = new(0, null, null);

    [JsonIgnore]
    public IReadOnlyList<string> ActiveContentDescriptions
    {
        get
        {
            var slots = ActivatedContent?
                .OrderBy(slot => slot.Key, StringComparer.Ordinal)
                .Select(slot => slot.Value) ?? Array.Empty<string>();
            // Lists LastActivatedContent first, then ActivatedContent values by ordinal key order;
            // last "Z" with slots b→"X", a→"Y" gives Z, Y, X.
            return [.. LastActivatedContent is null ? slots : slots.Prepend(LastActivatedContent)];
        }
    }
}
