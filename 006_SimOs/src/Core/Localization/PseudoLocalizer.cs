/*
 * Produces pseudo-localized text for layout testing. Letters outside {n…} placeholders are
 * accented, and the result is padded with " åßç" until it is at least 1.4 times the input length.
 * For example, "Save {0}" (8 chars) becomes "Såvé {0}", and one padding append brings it to 12
 * chars, which meets the 11.2 target.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SimOs.Core.Localization;

public static partial class PseudoLocalizer
{
  private const string Padding = " åßç";

  public static string Transform(string value)
  {
    if (string.IsNullOrEmpty(value))
    {
      return value;
    }

    var builder = new StringBuilder(value.Length * 2);
    var lastIndex = 0;
    foreach (Match match in PlaceholderPattern().Matches(value))
    {
      builder.Append(Accent(value[lastIndex..match.Index])).Append(match.Value);
      lastIndex = match.Index + match.Length;
    }

    builder.Append(Accent(value[lastIndex..]));
    // Padding is appended whole, so the result may overshoot the 1.4× target by up to three
    // characters.
    while (builder.Length < value.Length * 1.4)
    {
      builder.Append(Padding);
    }

    return builder.ToString();
  }

  private static string Accent(string segment)
  {
    var output = new StringBuilder(segment.Length);
    foreach (var character in segment)
    {
      output.Append(character switch
      {
        'a' => 'å',
        'e' => 'é',
        'i' => 'î',
        'o' => 'ö',
        'u' => 'ü',
        'A' => 'Å',
        'E' => 'É',
        'I' => 'Î',
        'O' => 'Ö',
        'U' => 'Ü',
        's' => 'š',
        'c' => 'ç',
        'n' => 'ñ',
        'y' => 'ý',
        _ => character,
      });
    }

    return output.ToString();
  }

  /// <summary>
  /// Only placeholders that start with a digit are protected, so a named token such as {name} gets
  /// accented.
  /// </summary>
  [GeneratedRegex(@"\{\d+[^}]*\}")]
  private static partial Regex PlaceholderPattern();
}
