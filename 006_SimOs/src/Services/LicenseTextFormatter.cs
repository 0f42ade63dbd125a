using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SimOs.Services
{
    /// <summary>
    /// Re-flows hard-wrapped LICENSE.txt content for the in-app licence viewer: a paragraph is a run
    /// of consecutive lines of the same kind, so a proportional-font TextBlock wraps each paragraph
    /// to the window's width while genuine line breaks survive. Blocks that are not wrapped prose —
    /// headings (ALL-CAPS lines), dividers (runs of */-/=/_), and list items — keep their line
    /// breaks. Reflowing is display-only; the bundled .txt stays verbatim.
    /// </summary>
    public static partial class LicenseTextFormatter
    {
        private const int MaxHeadingLength = 40;

        /// <summary>
        /// Joins wrapped lines inside each paragraph with a single space and separates paragraphs
        /// with a blank line. Existing paragraph breaks, headings, dividers, and list items are kept
        /// so section structure stays readable.
        /// </summary>
        public static string Reflow(string? text)
        {
            // Null, empty and whitespace-only input all yield an empty string.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Normalises CRLF first so it becomes one break, not two; a lone CR then also splits.
            var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n')
                .Split('\n');
            var paragraphs = new List<string>();
            var current = new StringBuilder();
            string? previousLine = null;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0)
                {
                    Flush(paragraphs, current);
                    // Reset so the first line of the next paragraph is not prefixed with a
                    // separator.
                    previousLine = null;
                    continue;
                }

                if (previousLine is not null)
                {
                    // Keep a line break whenever the adjacent block is not prose — a heading,
                    // divider, or list item beside it would otherwise run into the paragraph.
                    var breakLine = IsDivider(line)
                        || IsDivider(previousLine)
                        || IsHeading(previousLine)
                        || ListItemPattern().IsMatch(line);
                    current.Append(breakLine ? '\n' : ' ');
                }

                current.Append(line);
                previousLine = line;
            }

            Flush(paragraphs, current);

            return string.Join("\n\n", paragraphs);
        }

        /// <summary>
        /// Skips empty builders, so runs of blank lines never produce empty paragraphs.
        /// </summary>
        private static void Flush(List<string> paragraphs, StringBuilder current)
        {
            if (current.Length > 0)
            {
                paragraphs.Add(current.ToString());
                current.Clear();
            }
        }

        /// <summary>
        /// Only called on trimmed non-empty lines, so a whitespace-only or empty string never
        /// reaches here.
        /// </summary>
        private static bool IsDivider(string line)
            => line.All(c => c is '*' or '-' or '=' or '_');

        /// <summary>
        /// A short line with letters and no lowercase counts, e.g. "MIT LICENSE" or "1.
        /// DEFINITIONS"; trailing punctuation excludes shouted sentences ending in "." or ":".
        /// </summary>
        private static bool IsHeading(string line)
            => line.Length <= MaxHeadingLength
                && line.Any(char.IsLetter)
                && !line.Any(char.IsLower)
                && !".,;:".Contains(line[^1], StringComparison.Ordinal);

        /// <summary>
        /// A list item needs a 1–2 digit number, "(n)" or "n)", a lowercase letter in parentheses,
        /// or a bullet, followed by whitespace; "10. " matches but "2024. " does not.
        /// </summary>
        [GeneratedRegex(@"^(\(?[0-9]{1,2}[.)]|\([a-z]\)|[-*•])\s")]
        private static partial Regex ListItemPattern();
    }
}
