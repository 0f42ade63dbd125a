using System;
using System.Buffers.Binary;
using System.Globalization;

namespace SimOs.Core.Dashboard.Fonts;

/// <summary>
/// Pure brokered-font admission rules kept Avalonia-neutral so they are directly testable.
/// </summary>
internal static class BrokeredFontRules
{
    /// <summary>The longest accepted authored family name, in UTF-16 code units.</summary>
    public const int MaxFamilyNameLength = 64;

    /// <summary>The lightest CSS weight a brokered interactive load may request.</summary>
    public const int MinWeight = 100;

    /// <summary>The heaviest CSS weight a brokered interactive load may request.</summary>
    public const int MaxWeight = 900;

    /// <summary>The CSS weight step a brokered interactive load must land on.</summary>
    public const int WeightStep = 50;

    /// <summary>The number of distinct weight slots, <c>[100, 900]</c> stepped by
    /// <see cref="WeightStep"/>, and therefore the size of the dedup bitmap.</summary>
    public const int WeightCount = 17;

    /// <summary>The largest number of variable axes a brokered font is allowed to declare.</summary>
    public const int MaxAxes = 16;

    /// <summary>The largest face index inside a collection that brokering admits.</summary>
    public const int MaxFaceIndex = 255;

    /// <summary>sfnt version for TrueType and Variable TrueType outlines.</summary>
    private const uint TrueTypeTag = 0x00010000u;

    /// <summary><c>OTTO</c>, the sfnt version for CFF (Type 2) outlines.</summary>
    private const uint OpenTypeTag = 0x4F54544Fu;

    /// <summary><c>true</c>, an older Apple TrueType Variable tag without the 0x00010000 form.</summary>
    private const uint AppleTrueTypeTag = 0x74727565u;

    /// <summary><c>ttcf</c>; Avalonia must be reopened per face because its own reader treats these
    /// bytes as one ordinary scalable face.</summary>
    private const uint CollectionTag = 0x74746366u;

    /// <summary>
    /// Whether the authored metadata name is portable as an HTTP label and a filesystem leaf.
    /// </summary>
    public static bool IsAcceptableFamilyName(string? name)
    {
        // Rejects null, blank, over-long, ".."-containing, or edge-whitespace names before the
        // per-character scan.
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxFamilyNameLength ||
            name.Contains("..", StringComparison.Ordinal) ||
            char.IsWhiteSpace(name[0]) || char.IsWhiteSpace(name[^1]))
        {
            return false;
        }

        foreach (var ch in name)
        {
            // Each UTF-16 code unit is classified on its own, so any surrogate half is rejected
            // and names outside the BMP never pass.
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            var forbidden = char.IsControl(ch) ||
                            category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or
                                UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or
                                UnicodeCategory.OtherNotAssigned;
            // Of the space separators only the ASCII space is allowed, and the earlier check keeps
            // it off both ends.
            forbidden |= category == UnicodeCategory.SpaceSeparator && ch != ' ';
            // These characters are rejected because they are not accepted in file names on every
            // platform; '%' is excluded as well.
            forbidden |= ch is '"' or '%' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|';
            if (forbidden)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Whether the bytes carry a recognized font signature.</summary>
    public static bool HasFontSignature(ReadOnlySpan<byte> bytes)
    {
        // Fewer than 12 bytes is rejected even when the first four would match a tag.
        if (bytes.Length < 12)
        {
            return false;
        }

        // Only the leading four bytes are read, as a big-endian sfnt version.
        var tag = BinaryPrimitives.ReadUInt32BigEndian(bytes);
        return tag is TrueTypeTag or OpenTypeTag or AppleTrueTypeTag or CollectionTag;
    }

    /// <summary>The nearest CSS weight slot; halves round away from zero.</summary>
    public static int RoundWeight(int weight) =>
        Math.Clamp((int)Math.Round(weight / (double)WeightStep, MidpointRounding.AwayFromZero) * WeightStep,
            MinWeight, MaxWeight);

    /// <summary>Whether the weight is a concrete step inside the CSS range.</summary>
    public static bool IsBrokeredWeight(int weight) =>
        weight is >= MinWeight and <= MaxWeight && weight % WeightStep == 0;
}
