using System;
using System.Collections.Generic;

#region SimOs.Models

namespace SimOs.Models;

/// <summary>
/// Classifies a raw tire-compound string into a stable UI-level category
/// ("Dry" vs "Wet"). Detection works from the name itself (whole-word match).
/// </summary>
public static class TireTypes
{
    public const string Dry = "Dry";
    public const string Wet = "Wet";

    // Whole words only, case-insensitive — exact-word matching avoids false positives
    // inside unrelated names like "Sweden" or "Interlagos".
    private static readonly char[] WordSeparators = { ' ', '_', '-', '/', '.', '(', ')' };
    /// <summary>
    /// Exact, case-insensitive lookups: "WET" and "Inters" match, while "wetter" or "rainy" do not
    /// and classify as Dry.
    /// </summary>
    private static readonly HashSet<string> WetWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "wet", "wets", "rain", "inter", "inters", "intermediate", "intermediates"
    };

    /// <summary>
    /// Returns "Wet" when <paramref name="compound"/> names a wet/rain/intermediate compound,
    /// "Dry" for any other non-empty compound, and null when the compound is null/empty.
    /// </summary>
    public static string? Classify(string? compound)
    {
        // Whitespace-only text counts as empty, so "   " gives null rather than Dry.
        if (string.IsNullOrWhiteSpace(compound))
            return null;

        // Splitting drops empty entries, so runs of separators like "Soft__(Wet)" still yield
        // "Soft" and "Wet", and the Wet match is found.
        foreach (var word in compound.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (WetWords.Contains(word))
                return Wet;
        }

        // Any non-blank compound with no wet word, including unknown names, is treated as Dry.
        return Dry;
    }
}
#endregion
