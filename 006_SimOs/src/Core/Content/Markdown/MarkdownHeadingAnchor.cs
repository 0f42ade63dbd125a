/*
 * Turns a heading into a lowercase, hyphen-separated anchor slug made only of letters and digits;
 * blank input gives an empty string.
 */
using System.Text;

namespace SimOs.Core.Content.Markdown;

public static class MarkdownHeadingAnchor
{
    public static string Create(string heading)
    {
        if (string.IsNullOrWhiteSpace(heading))
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        var pendingSeparator = false;

        foreach (var ch in heading.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                // Runs of non-alphanumerics collapse to one hyphen, emitted only before the next
                // kept character, so "  Hello, World! " becomes "hello-world".
                if (pendingSeparator && builder.Length > 0)
                {
                    builder.Append('-');
                }

                builder.Append(ch);
                pendingSeparator = false;
                continue;
            }

            // Leading separators are dropped because the builder is still empty.
            if (builder.Length > 0)
            {
                pendingSeparator = true;
            }
        }

        return builder.ToString();
    }
}
