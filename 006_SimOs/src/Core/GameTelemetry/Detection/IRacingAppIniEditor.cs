using System.Text.RegularExpressions;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Pure text operations over the contents of iRacing's app.ini.
///
/// The setting is a bare key (<c>irsdkLog360Hz=1</c>) matched at the start of any line,
/// wherever it sits in the file. Only the value character is replaced; everything else
/// round-trips verbatim.
/// </summary>
internal static partial class IRacingAppIniEditor
{
    private const string Key = "irsdkLog360Hz";

    /// <summary>
    /// The value the key holds, or <c>null</c> when no key is present.
    /// </summary>
    public static bool? TryGetLog360Hz(string iniContents)
    {
        // Only the first matching line counts. Later duplicates of the key are ignored by both
        // reading and writing.
        var match = KeyValuePattern().Match(iniContents);

        if (!match.Success)
        {
            return null;
        }

        // The pattern allows only 0 or 1, so any other value reads as no key, giving null.
        return match.Groups["value"].Value == "1";
    }

    /// <summary>
    /// <paramref name="iniContents"/> with <c>irsdkLog360Hz</c>'s value replaced, or
    /// <c>null</c> when no key is present to set.
    /// </summary>
    public static string? SetLog360Hz(string iniContents, bool enabled)
    {
        var match = KeyValuePattern().Match(iniContents);

        if (!match.Success)
        {
            // Without an existing key there is nothing to replace.
            return null;
        }

        var valueGroup = match.Groups["value"];
        var newValue = enabled ? '1' : '0';

        // Splices in one character at the matched value's position. For example,
        // "x\nirsdkLog360Hz=0\n" becomes "x\nirsdkLog360Hz=1\n", and nothing else changes.
        return string.Concat(iniContents.AsSpan(0, valueGroup.Index), new ReadOnlySpan<char>(in newValue), iniContents.AsSpan(valueGroup.Index + valueGroup.Length));
    }

    /// <summary>
    /// Multiline lets ^ match at the start of any line. Leading spaces or a different case for the
    /// key do not match.
    /// </summary>
    [GeneratedRegex(@"^irsdkLog360Hz=(?<value>[01])", RegexOptions.Multiline)]
    private static partial Regex KeyValuePattern();
}
