using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace SimOs.Core;

/// <summary>
/// Parses the version from SimOs firmware filenames. Firmware is named
/// <c>simos_&lt;version&gt;_&lt;channel&gt;.hex</c>, e.g. <c>simos_1.8.4_Dev.hex</c> or
/// <c>simos_1.8.0_Release.hex</c>.
/// </summary>
internal static partial class FirmwareFileName
{
	/// <summary>
	/// Parses the version out of a firmware filename. The channel segment after
	/// the underscore is required.
	/// Returns null for any name that is not versioned like that — such a file
	/// must never silently impersonate version 0.0.0.
	/// </summary>
	public static Version? TryParseVersion(string? path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return null;

		// Only the file name is matched; the directory part is ignored.
		var match = VersionedName().Match(Path.GetFileName(path));
		if (!match.Success)
			return null;

		// Regex \d also matches non-ASCII digits, which invariant int.TryParse rejects. Digit runs
		// too large for int fail too. Both give null rather than throwing.
		return int.TryParse(match.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
			&& int.TryParse(match.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
			&& int.TryParse(match.Groups["build"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var build)
				? new Version(major, minor, build)
				: null;
	}

	/// <summary>
	/// Case-insensitive, and the channel must start with a letter. Example: "simos_1.8.4_Dev.hex"
	/// gives 1.8.4.
	/// </summary>
	[GeneratedRegex(@"^simos_(?<major>\d+)\.(?<minor>\d+)\.(?<build>\d+)_[A-Za-z][A-Za-z0-9]*\.hex$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
	private static partial Regex VersionedName();
}
