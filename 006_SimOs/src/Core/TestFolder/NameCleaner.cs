using System.Buffers;
using System.Globalization;
using System.Text;

namespace SimOs.Core.TestFolder;

public static class NameCleaner
{
    /// <summary>
    /// Searches SearchValues for _only_ the values we want, otherwise they get filtered
    /// </summary>
    private static readonly SearchValues<char> AllowedChars = SearchValues.Create("abcdefghijklmnopqrstuvwxyz0123456789");

    /// <summary>
    /// Null, empty or whitespace-only input returns an empty string without normalizing.
    /// </summary>
    public static string CleanName(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        return CleanName(input.AsSpan());
    }

    public static string CleanName(ReadOnlySpan<char> input)
    {
        return InternalCleanChar(input);
    }

    public static string CleanName(ReadOnlySpan<byte> utf8Input)
    {
        // Sizes the buffer exactly for decoding; invalid UTF-8 bytes decode to replacement
        // characters, which later become hyphens.
        int charCount = Encoding.UTF8.GetCharCount(utf8Input);

        char[]? pooled = null;

        // Using Span<T> allows us to use either stackalloc (if small) or an ArrayPool (if large).
        Span<char> chars = charCount <= 256
            ? stackalloc char[charCount]
            : (pooled = ArrayPool<char>.Shared.Rent(charCount));

        int written = Encoding.UTF8.GetChars(utf8Input, chars);

        string result = InternalCleanChar(chars[..written]);

        if (pooled != null)
        {
            // Returned only after the cleaned string is built, since the result was read from the
            // rented buffer.
            ArrayPool<char>.Shared.Return(pooled);
        }

        return result;
    }

    /// <summary>
    /// Produces a lowercase ASCII slug: "Café  Racer!" gives "cafe-racer", since the accent mark is
    /// dropped, whitespace runs collapse to one hyphen and the trailing hyphen is trimmed.
    /// </summary>
    private static string InternalCleanChar(ReadOnlySpan<char> input)
    {

        // Worst case: every character is a space (becomes
        // '-' hyphens) or splits into 2 chars during FormD normalization.
        ReadOnlySpan<char> normalized = input.ToString().Normalize(NormalizationForm.FormD).AsSpan();
        // Each output step writes at most one char per input char, so doubling is more room than
        // any input can need.
        int maxLen = normalized.Length * 2;

        char[]? pooled = null;
        Span<char> output = maxLen <= 256
            ? stackalloc char[maxLen]
            : (pooled = ArrayPool<char>.Shared.Rent(maxLen));

        int writePos = 0;
        bool lastWasSpecial = false;

        // Iterate over Runes to properly handle surrogate pairs (emoji, CJK, accents)
        foreach (Rune rune in normalized.EnumerateRunes())
        {
            // 1. Whitespace -> Hyphen
            if (Rune.IsWhiteSpace(rune))
            {
                // Shares the flag with punctuation, so " - " or "!!" still collapse to a single
                // hyphen.
                if (!lastWasSpecial)
                {
                    output[writePos++] = '-';
                    lastWasSpecial = true;
                }
                continue;
            }

            // 2. Lowercase & Check
            Rune lowerRune = Rune.ToLowerInvariant(rune);

            // 3. Strip Diacritics (Category check)
            if (CharUnicodeInfo.GetUnicodeCategory(lowerRune.Value) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // 4. Accept whitelisted *BMP*; replace everything else with
            // hyphen. BMP-only because SIMD lookup tables only cover
            // characters in U+0000..U+FFFF — emoji and supplementary
            // CJK should be treated as punctuation anyway.
            if (lowerRune.IsBmp && AllowedChars.Contains((char)lowerRune.Value))
            {
                output[writePos++] = (char)lowerRune.Value;
                lastWasSpecial = false;
            }
            else
            {
                if (!lastWasSpecial)
                {
                    output[writePos++] = '-';
                    lastWasSpecial = true;
                }
            }
        }

        // Trim trailing hyphen
        if (writePos > 0 && output[writePos - 1] == '-')
        {
            writePos--;
        }

        // We copy the relevant part to a new string.
        // ~99% of cases are short (Steam names), so leaving this to the GC is fine.
        string result = new string(output[..writePos]);

        if (pooled != null)
        {
            ArrayPool<char>.Shared.Return(pooled);
        }

        return result;
    }
}
