using System.Collections.Generic;
using System.Linq;

namespace SimOs.Controls.Designer;

/// <summary>
/// Provides fuzzy string matching with scoring capabilities.
/// Supports exact prefix matching and alternating character sequence matching.
/// </summary>
public static class FuzzyMatcher
{
    /// <summary>
    /// Matches a query string against a target string and returns a match result with score.
    /// </summary>
    /// <param name="query">The query string to match.</param>
    /// <param name="target">The target string to match against.</param>
    /// <returns>A <see cref="MatchResult"/> containing match information.</returns>
    public static MatchResult Match(string query, string target)
    {
        // An empty query matches everything with a score of zero and no highlighted indices.
        if (string.IsNullOrEmpty(query))
        {
            return new MatchResult(IsMatch: true, Score: 0.0, MatchIndices: null);
        }

        var q = query;
        var t = target;
        var qLower = q.ToLowerInvariant();
        var tLower = t.ToLowerInvariant();

        // Exact match - highest score
        if (qLower == tLower)
        {
            // The exact-match test ignores case, so the indices cover the whole target even when
            // casing differs.
            var indices = Enumerable.Range(0, q.Length).ToList();
            return new MatchResult(IsMatch: true, Score: 1.0, MatchIndices: indices);
        }

        // Exact prefix match - high score
        if (tLower.StartsWith(qLower))
        {
            var indices = Enumerable.Range(0, q.Length).ToList();
            var coverage = (double)q.Length / t.Length;
            // Prefix scores fall between 0.8 and 0.95, so any prefix hit ranks above any substring
            // hit, e.g. "wid" in "width" gives 0.8 + 0.15 * 0.6 = 0.89.
            return new MatchResult(IsMatch: true, Score: 0.8 + (0.15 * coverage), MatchIndices: indices);
        }

        // Contains query as substring - medium-high score
        var containsPos = tLower.IndexOf(qLower);
        if (containsPos >= 0)
        {
            var indices = Enumerable.Range(containsPos, q.Length).ToList();
            var coverage = (double)q.Length / t.Length;
            // Substring scores fall between 0.5 and 0.7, so a prefix hit always outranks them;
            // "th" inside "width" gives 0.5 + 0.2 * 0.4 = 0.58.
            return new MatchResult(IsMatch: true, Score: 0.5 + (0.2 * coverage), MatchIndices: indices);
        }

        // Alternating character match (query characters appear in order within target)
        var queryIdx = 0;
        var matchIndices = new List<int>();

        // Matching is greedy, taking the first target character that fits each query character, so
        // the span used for the position score is not always the tightest one.
        for (var i = 0; i < t.Length && queryIdx < q.Length; i++)
        {
            if (char.ToLowerInvariant(t[i]) == char.ToLowerInvariant(q[queryIdx]))
            {
                matchIndices.Add(i);
                queryIdx++;
            }
        }

        if (queryIdx == q.Length)
        {
            // All query characters found in order within target
            var coverage = (double)q.Length / t.Length;
            // A single matched character spreads over nothing, so it gets the full position score
            // of 1.0.
            var positionScore = matchIndices.Count > 1
                ? 1.0 - (double)(matchIndices[^1] - matchIndices[0]) / t.Length
                : 1.0;
            // In-order scores stay between 0.1 and 0.4, below any substring hit; "wh" in "width"
            // gives 0.1 + 0.2 * 0.4 + 0.1 * (1 - 4/5) = 0.2.
            return new MatchResult(IsMatch: true, Score: 0.1 + (0.2 * coverage) + (0.1 * positionScore), MatchIndices: matchIndices);
        }

        return new MatchResult(IsMatch: false, Score: 0.0, MatchIndices: null);
    }

    /// <summary>
    /// Searches a collection of properties and returns matches sorted by score.
    /// </summary>
    /// <param name="query">The search query.</param>
    /// <param name="properties">The properties to search.</param>
    /// <returns>A list of property search results sorted by match score.</returns>
    public static IReadOnlyList<SearchResult> Search(string query, IReadOnlyList<SearchableProperty> properties)
    {
        // With no query, every property is returned unscored, in its input order.
        if (string.IsNullOrEmpty(query))
        {
            return properties.Select(p => new SearchResult(p, new MatchResult(IsMatch: true, Score: 0.0, MatchIndices: null))).ToList();
        }

        var matches = new List<SearchResult>();

        foreach (var property in properties)
        {
            // Label and Category are typed as nullable, so a missing value counts as no match.
            var nameMatch = Match(query, property.Name);
            var labelMatch = property.Label != null
                ? Match(query, property.Label)
                : new MatchResult(IsMatch: false, Score: 0.0, MatchIndices: null);
            var categoryMatch = property.Category != null
                ? Match(query, property.Category)
                : new MatchResult(IsMatch: false, Score: 0.0, MatchIndices: null);
            var descriptionMatch = property.Description != null
                ? Match(query, property.Description)
                : new MatchResult(IsMatch: false, Score: 0.0, MatchIndices: null);

            // A property scores by its best field, and a zero score is never picked here.
            var bestMatch = new[] { nameMatch, labelMatch, categoryMatch, descriptionMatch }
                .Where(m => m.IsMatch && m.Score > 0)
                .OrderByDescending(m => m.Score)
                .FirstOrDefault();

            if (bestMatch != null)
            {
                matches.Add(new SearchResult(property, bestMatch));
            }
            else if (nameMatch.IsMatch || labelMatch.IsMatch || categoryMatch.IsMatch || descriptionMatch.IsMatch)
            {
                matches.Add(new SearchResult(property, new MatchResult(IsMatch: true, Score: 0.0, MatchIndices: null)));
            }
        }

        // OrderByDescending is stable, so properties with equal scores keep their input order.
        return matches.OrderByDescending(r => r.Match.Score).ToList();
    }

    /// <summary>
    /// Represents the result of a fuzzy match operation.
    /// </summary>
    public record MatchResult(
        /// <summary>
        /// Gets a value indicating whether the query matches the target.
        /// </summary>
        bool IsMatch,
        /// <summary>
        /// Gets the match score (0.0 to 1.0, where higher is better).
        /// </summary>
        double Score,
        /// <summary>
        /// Gets the indices of matched characters in the target.
        /// </summary>
        IReadOnlyList<int>? MatchIndices
    );

    /// <summary>
    /// Represents a property that can be searched.
    /// </summary>
    public record SearchableProperty(
        /// <summary>
        /// Gets the property name.
        /// </summary>
        string Name,
        /// <summary>
        /// Gets the property label.
        /// </summary>
        string? Label,
        /// <summary>
        /// Gets the property category.
        /// </summary>
        string? Category,
        /// <summary>
        /// Gets the property description.
        /// </summary>
        string? Description
    );

    /// <summary>
    /// Represents a search result with a property and its match result.
    /// </summary>
    public record SearchResult(
        /// <summary>
        /// Gets the matched property.
        /// </summary>
        SearchableProperty Property,
        /// <summary>
        /// Gets the match result.
        /// </summary>
        MatchResult Match
    );
}
