/*
 * Pseudo-localizes text by swapping listed Latin letters for accented look-alikes, copying
 * numbered format placeholders unchanged, then padding until the result is at least 1.4 times the
 * input length.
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
		StringBuilder builder = new StringBuilder(value.Length * 2);
		int position = 0;
		// Text between matches is accented, while each placeholder such as {0} or {1:N2} is kept
		// verbatim so string.Format still works.
		foreach (Match match in PlaceholderPattern().Matches(value))
		{
			builder.Append(Accent(value.Substring(position, match.Index - position))).Append(match.Value);
			position = match.Index + match.Length;
		}
		builder.Append(Accent(value.Substring(position)));
		// Padding grows in four-character chunks: a 10-character input stays 10 after accenting,
		// gets one chunk to 14, then stops.
		while ((double)builder.Length < (double)value.Length * 1.4)
		{
			builder.Append(Padding);
		}
		return builder.ToString();
	}
	private static string Accent(string segment)
	{
		StringBuilder stringBuilder = new StringBuilder(segment.Length);
		foreach (char c in segment)
		{
			stringBuilder.Append(c switch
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
				_ => c, 
			});
		}
		return stringBuilder.ToString();
	}
	[GeneratedRegex("\\{\\d+[^}]*\\}")]
	private static partial Regex PlaceholderPattern();
}
