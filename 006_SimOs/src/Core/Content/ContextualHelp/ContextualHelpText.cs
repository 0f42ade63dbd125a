/*
 * Splits a format string with numbered {n} placeholders into text runs, flagging substituted
 * values so they can be presented apart, and joins runs back into plain text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SimOs.Core.Content.ContextualHelp;

/// <summary>
/// Formats help text while preserving substituted values as distinct presentation runs.
/// </summary>
public readonly partial record struct ContextualHelpText(string Text, bool IsValue)
{
    [GeneratedRegex(@"\{(\d+)\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();

    public static IReadOnlyList<ContextualHelpText> Format(string format, params string[] values)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(values);

        var runs = new List<ContextualHelpText>();
        var index = 0;
        var matches = Placeholder().Matches(format);
        foreach (Match match in matches)
        {
            Add(runs, format[index..match.Index], false);
            var valueIndex = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // An out-of-range index yields an empty string, which Add drops, so "{5}" with two
            // values leaves no run.
            Add(runs, valueIndex < values.Length ? values[valueIndex] : string.Empty, true);
            index = match.Index + match.Length;
        }

        // Adds the literal text after the last placeholder, or the whole format when none matched.
        Add(runs, format[index..], false);
        return runs;
    }

    public static string Join(IEnumerable<ContextualHelpText> runs)
        => string.Concat(runs.Select(run => run.Text));

    /// <summary>
    /// Empty text is skipped, so adjacent placeholders or a format that starts or ends with one add
    /// no empty runs.
    /// </summary>
    private static void Add(List<ContextualHelpText> runs, string text, bool isValue)
    {
        if (text.Length > 0)
        {
            runs.Add(new(text, isValue));
        }
    }
}
