/*
 * Reduces a file name to a bare name and resolves it inside a download folder, or returns null.
 */
using System;
using System.IO;

namespace SimOs.Core
{
	internal static class DownloadPath
	{
		internal const string DefaultFirmwareFileName = "firmware.hex";

		internal static string SanitizeFileName(string? fileName, string defaultFileName)
		{
			// Path.GetFileName drops any directory part, so "../x.hex" becomes "x.hex". A blank
			// result falls back to the default.
			var candidate = Path.GetFileName(fileName?.Trim() ?? string.Empty);
			return string.IsNullOrWhiteSpace(candidate) ? defaultFileName : candidate;
		}

		internal static string? TryResolve(string downloadRootDirectory, string? fileName, string defaultFileName)
		{
			try
			{
				var root = Path.GetFullPath(downloadRootDirectory);
				var target = Path.GetFullPath(Path.Combine(root, SanitizeFileName(fileName, defaultFileName)));
				// The trailing separator keeps a sibling such as "C:\dl2" from passing as inside
				// the root "C:\dl". The comparison ignores case.
				var rootWithSeparator = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
				return target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
					? target
					: null;
			}
			catch (ArgumentException)
			{
				return null;
			}
			catch (NotSupportedException)
			{
				return null;
			}
		}
	}
}
