/*
 * Turns a name into a lowercase ASCII slug made of a-z, 0-9 and single dashes. FormD decomposition
 * splits accented letters into a base letter plus marks, and the marks are then dropped. Each run
 * of whitespace or other characters becomes one dash, and a trailing dash is removed. All three
 * overloads end in InternalCleanChar. For example, "Porsche 911 GT3 R (992)" becomes
 * "porsche-911-gt3-r-992".
 */
using System;
using System.Globalization;
using System.Text;
using System.Buffers;

namespace SimOs.Core.Led.Profiles
{
    public static class LovelyCarDataNameCleaner
    {
        private static readonly SearchValues<char> AllowedChars = System.Buffers.SearchValues.Create("abcdefghijklmnopqrstuvwxyz0123456789");

        public static string CleanName(string input)
        {
            // A null or whitespace-only string returns empty before any span work.
            return string.IsNullOrWhiteSpace(input) ? string.Empty : CleanName(input.AsSpan());
        }

        public static string CleanName(ReadOnlySpan<char> input)
        {
            return InternalCleanChar(input);
        }

        public static string CleanName(ReadOnlySpan<byte> utf8Input)
        {
            // GetCharCount gives the exact decoded length. Up to 256 chars use the stack; larger
            // inputs use a pooled array, which may be longer, so only the written slice is
            // cleaned.
            var maxChar = Encoding.UTF8.GetCharCount(utf8Input);

            char[]? rented = null;
            Span<char> buffer = maxChar <= 256 ? stackalloc char[maxChar] : rented = ArrayPool<char>.Shared.Rent(maxChar);

            var written = Encoding.UTF8.GetChars(utf8Input, buffer);
            var result = InternalCleanChar(buffer[..written]);

            if (rented is not null)
            {
                ArrayPool<char>.Shared.Return(rented);
            }

            return result;
        }

        private static string InternalCleanChar(ReadOnlySpan<char> input)
        {
            var normalizedStr = input.ToString().Normalize(NormalizationForm.FormD);
            var normalized = normalizedStr.AsSpan();

            var maxChars = normalized.Length * 2;

            char[]? rented = null;
            Span<char> buffer = maxChars <= 256 ? stackalloc char[maxChars] : rented = ArrayPool<char>.Shared.Rent(maxChars);

            // j is the write position. lastWasDash stops consecutive separators from producing
            // "--".
            var j = 0;
            var lastWasDash = false;

            foreach (var r in normalized.EnumerateRunes())
            {
                if (Rune.IsWhiteSpace(r))
                {
                    if (!lastWasDash)
                    {
                        buffer[j++] = '-';
                        lastWasDash = true;
                    }
                    continue;
                }

                // Lowercasing lets uppercase ASCII match AllowedChars. For "É", FormD yields 'E'
                // plus a combining accent: the 'E' becomes 'e' and the accent is skipped as a
                // non-spacing mark.
                var ascii = Rune.ToLowerInvariant(r);

                if (CharUnicodeInfo.GetUnicodeCategory(ascii.Value) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                // IsBmp is checked first so the cast to char cannot truncate a supplementary rune.
                if (ascii.IsBmp && AllowedChars.Contains((char)ascii.Value))
                {
                    buffer[j++] = (char)ascii.Value;
                    lastWasDash = false;
                    continue;
                }

                if (!lastWasDash)
                {
                    buffer[j++] = '-';
                    lastWasDash = true;
                }
            }

            // Only a trailing dash is removed; a leading one stays, so " x" gives "-x".
            if (j > 0 && buffer[j - 1] == '-')
            {
                j--;
            }

            var result = new string(buffer[..j]);

            // The pooled array goes back to the pool only after the result string has been copied
            // out of it.
            if (rented is not null)
            {
                ArrayPool<char>.Shared.Return(rented);
            }

            return result;
        }
    }
}
